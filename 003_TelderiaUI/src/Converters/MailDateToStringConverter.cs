/*
 * Formats a mail date so that recent dates are shorter: today shows only the time, this year shows
 * day and short month, and older dates show the full numeric date. The "long" parameter forces the
 * full date and time.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Telderia.UI.Localization;

namespace Telderia.UI.Converters
{
    public class MailDateToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed DateTime. Month names follow the current thread culture,
            // since the culture argument is not passed to ToString.
            var date = (DateTime)value;
            // A date whose day falls on this fixed tick count renders as an empty string.
            if( date.Date.Ticks == 621355968000000000)
            {
                return "";
            }

            if (parameter is string && (string)parameter == "long")
            {
                return date.ToString("d MMMM yyyy, HH:mm");
            }

            if (DateTime.Now.Date == date.Date)
            {
                return date.ToString("HH:mm");
            }
            if (DateTime.Now.Year == date.Year)
            {
                return date.ToString("d MMM");
            }
            return date.ToString("dd.MM.yyyy");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
