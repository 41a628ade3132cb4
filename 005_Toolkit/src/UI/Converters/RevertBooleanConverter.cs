/*
 * Value converter that negates a bool; Convert unboxes the input, so a null or non-bool value
 * throws, and ConvertBack is not supported.
 */
using System;
using System.Windows.Data;

namespace Toolkit.UI.Converters {
    public class RevertBooleanConverter : IValueConverter {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }

        #endregion
    }
}
