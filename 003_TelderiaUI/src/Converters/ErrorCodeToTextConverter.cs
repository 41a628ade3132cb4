/*
 * Maps a sign-up error code to its localized message. The value is compared as text through
 * ToString, so an int 101 and the string "101" both match. Null gives an empty string, and any
 * code not listed gets the default message.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Telderia.UI.Localization;

namespace Telderia.UI.Converters
{
    public class ErrorCodeToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return String.Empty;
            }

            // Matching is exact string equality, so forms such as "0101" or " 101" fall through to
            // the default message.
            switch (value.ToString())
            {
                case "101":
                    return Strings.SignUp_Error_101;
                case "114":
                    return Strings.SignUp_Error_114;
                case "150":
                    return Strings.SignUp_Error_150;
                case "152":
                    return Strings.SignUp_Error_152;
                case "154":
                    return Strings.SignUp_Error_154;
                case "155":
                    return Strings.SignUp_Error_155;
                case "175":
                    return Strings.SignUp_Error_175;
                case "4003":
                    return Strings.SignUp_Error_4003;
                case "4004":
                    return Strings.SignUp_Error_4004;
                case "5005":
                    return Strings.SignUp_Error_5005;
                case "555":
                    return Strings.SignUp_Error_555;
                case "573":
                    return Strings.SignUp_Error_573;
                case "78":
                    return Strings.SignUp_Error_78;
                default:
                    return Strings.SignUp_Error_Default;
            }
        }

        /// <summary>
        /// Converting back is not supported, so this converter only suits one-way bindings; a
        /// two-way binding would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
