using System;
using System.Globalization;
using System.Windows.Data;
using Telderia.Model;
using Toolkit.Extensions;

namespace Telderia.UI.Converters
{
    /// <summary>
    /// The avatar of a listed mail's sender, filled in as AvatarGetter loads it.
    /// </summary>
    public class SenderToAvatarConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return App.Locator.ApiHandlersFabric.AvatarGetter.GetAvatarImage(((Mail)value).FromFull.ParseEmailList());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
