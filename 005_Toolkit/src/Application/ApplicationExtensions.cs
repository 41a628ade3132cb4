/*
 * Both helpers return null instead of throwing when the root visual is not a frame, or when the
 * frame is not showing a phone page.
 */
using Microsoft.Phone.Controls;

namespace Toolkit.Application
{
    /// <summary>
    /// The frame and the page the application shows.
    /// </summary>
    public static class ApplicationExtensions
    {
        public static PhoneApplicationFrame RootFrame(this System.Windows.Application application)
        {
            return application.RootVisual as PhoneApplicationFrame;
        }

        public static PhoneApplicationPage CurrentPage(this System.Windows.Application application)
        {
            var frame = application.RootFrame();
            return frame != null ? frame.Content as PhoneApplicationPage : null;
        }
    }
}
