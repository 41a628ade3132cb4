/*
 * Turns a list of attachment view models into one localized line with the attachment count and
 * their combined size, for one-way binding. The count chooses the word form through
 * TextDeclensionHelper, and the summed size fills either the KB or the MB format string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Telderia.Model;
using Telderia.UI;
using Telderia.UI.Localization;
using Telderia.UI.ViewModel;

namespace Telderia.UI.Converters
{
    public class AttachmentCountToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a List<AttachViewModel>, including null, gives an empty
            // string, the same as an empty list.
            var attaches = value as List<AttachViewModel>;
            if(attaches == null || attaches.Count == 0)
            {
                return String.Empty;
            }

            // FileSize is summed and then treated as kilobytes; over 1024 it is shown as megabytes
            // with tenths, e.g. 2600 gives 2 and (552 * 10 / 1024) = 5.
            var fullSize = attaches.Sum(a => a.Attach.FileSize);
            string sizeInKb = fullSize > 1024
                                  ? String.Format(Strings.Attach_Size_MB, (fullSize / 1024), (fullSize % 1024) * 10 / 1024)
                                  : string.Format(Strings.Attach_Size_KB, (fullSize));
            return
                string.Format(Helpers.TextDeclensionHelper.GetAttachmentsCountDeclension(attaches.Count), attaches.Count,
                              sizeInKb);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
