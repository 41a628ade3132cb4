using System;
using System.Windows.Data;
using Telderia.UI.Services;
using Telderia.UI.ViewModel;
using Telderia.Model;

namespace Telderia.UI.Converters
{
    /// <summary>
    /// Chooses the folder icon, and a folder locked at login always gets the lock icon whatever its
    /// id.
    /// </summary>
    public class FolderIdToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Value must be a non-null Folder, or this line throws.
            if (((Folder) value).LockedStatus == FolderLockStatus.Locked)
                return MultiResImageChooser.FoldersLocked;
            // Fixed ids select the built-in folder icons, and every other id gets the custom
            // folder icon.
            switch (((Folder) value).Id)
            {
                case "0":
                    return MultiResImageChooser.FoldersInbox;
                case "500000":
                    return MultiResImageChooser.FoldersSent;
                case "500001":
                    return MultiResImageChooser.FoldersDraft;
                case "950":
                    return MultiResImageChooser.FoldersSpam;
                case "500002":
                    return MultiResImageChooser.FoldersBin;
                default:
                    return MultiResImageChooser.FoldersCustom;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
