/*
 * Chooses the icon for a folder. A locked folder gets the lock image whatever its Id. Otherwise
 * the well-known folder Ids map to their own images, and any other Id gets the custom-folder
 * image.
 */
using System;
using System.Windows.Data;
using Telderia.UI.Services;
using Telderia.UI.ViewModel;
using Telderia.Api;
using Telderia.Model;

namespace Telderia.UI.Converters
{
    public class FolderIdToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a non-null Folder, because the cast is unchecked. The lock check
            // runs first so that it takes precedence over the per-folder icon.
            if (((Folder) value).LockedStatus == FolderLockStatus.Locked)
                return MultiResImageChooser.FoldersLocked;
            switch (((Folder) value).Id)
            {
                case Constants.FOLDER_INBOX:
                    return MultiResImageChooser.FoldersInbox;
                case Constants.FOLDER_SEND:
                    return MultiResImageChooser.FoldersSent;
                case Constants.FOLDER_DRAFT:
                    return MultiResImageChooser.FoldersDraft;
                case Constants.FOLDER_SPAM:
                    return MultiResImageChooser.FoldersSpam;
                case Constants.FOLDER_BIN:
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
