/*
 * Picks the DataTemplate for a mail list item from the application resources, according to the
 * MailView layout; null and unknown values fall back to the full template.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Telderia.UI.Services;

namespace Telderia.UI.Converters
{
    public class MailItemTemplateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Application.Current.Resources["MailItemTemplate"];

            // Each key named below must be defined in Application.Current.Resources for its layout
            // to render.
            switch ((MailView) value)
            {
                case MailView.FullView:
                    return Application.Current.Resources["MailItemTemplate"];
                case MailView.NoAvatar:
                    return Application.Current.Resources["MailListItemTemplateNoAvatar"];
                case MailView.NoSnippet:
                    return Application.Current.Resources["MailListItemTemplateNoSnippet"];
                case MailView.Compact:
                    return Application.Current.Resources["MailListItemTemplateCompact"];
                default:
                    return Application.Current.Resources["MailItemTemplate"];
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack returns the value unchanged and does not map a template back to a
            // MailView.
            return value;
        }
    }
}
