using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Telderia.UI.Converters
{
    /// <summary>
    /// True shows the element; the parameter "not" shows it for false (an unread mark bound to
    /// IsRead).
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value != "not".Equals(parameter) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
