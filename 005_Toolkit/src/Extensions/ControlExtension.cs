using System.ComponentModel;
using System.Windows;

namespace Toolkit.Extensions
{
    public static class ControlExtension
    {
        /// <summary>
        /// True while the control is created by a design tool rather than by the running app.
        /// </summary>
        public static bool IsDesignMode(DependencyObject control)
        {
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
        }
    }
}
