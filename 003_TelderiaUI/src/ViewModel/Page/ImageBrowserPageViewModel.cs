/*
 * Shows an email's image attachments and saves the current one to the phone's picture library.
 * NavigatedTo takes the selected attachment and an optional list of attachments from the
 * ObjectLocator, keeps only the images in Attachs, and sets Attach, whose setter loads its image.
 * The Save command passes the current attachment's bytes to MediaLibrary.SavePicture, re-encoding
 * them as JPEG on platforms other than Windows Phone 8, and reports the outcome in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Telderia.UI.Localization;
using Microsoft.Xna.Framework.Media;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using System.Windows.Media.Imaging;
using System.IO;
using Telderia.UI.Services;
using Toolkit.Services;

namespace Telderia.UI.ViewModel.Page
{
    public class ImageBrowserPageViewModel : NotificationObject
    {
        private AttachViewModel _attach;

        public ImageBrowserPageViewModel(ObjectLocator locator)
        {
            _locator = locator;

            Save = new DelegateCommand(() =>
            {
                // Attach itself is dereferenced here, so Save depends on NavigatedTo having set
                // it; only a missing inner attachment returns quietly.
                if (Attach.Attach == null) return;

                var stream = new MemoryStream();                

                // On platforms other than WP8 the bytes are decoded into a bitmap and written out
                // again as JPEG; on WP8 they go to the library unchanged.
                if(!PlatformHelper.IsWinPhone8)
                {
                    var source = new BitmapImage();

                    using (var ms = new MemoryStream(Attach.Attach.Data))
                    {
                        source.SetSource(ms);

                        // конвертация изображения в jpeg
                        var writeableBitmap = new WriteableBitmap(source);
                        // Keeps the source pixel size and uses quality 100; the fourth argument is
                        // the orientation.
                        writeableBitmap.SaveJpeg(stream, writeableBitmap.PixelWidth, writeableBitmap.PixelHeight, 0,
                                                 100);
                    }
                }
                else
                {
                    stream = new MemoryStream(Attach.Attach.Data);
                }

                // сохранить в Фотоальбом    
                try
                {
                    // SaveJpeg leaves the position at the end of the stream, so it is rewound
                    // before the library reads it.
                    stream.Seek(0, SeekOrigin.Begin);
                    var result =  new MediaLibrary().SavePicture(Attach.Attach.FileName, stream);

                    if (result != null)
                    {
                        MessageBox.Show(Strings.ImageBrowse_MsgText_Saved);
                    }
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException has its own message; any other exception gets
                    // the generic not-saved message.
                    MessageBox.Show(Strings.ImageBrowse_MsgText_ZuneConnected);
                }
                catch (Exception)
                {
                    MessageBox.Show(Strings.ImageBrowse_MsgText_NotSaved);
                }
                finally
                {
                    // The stream is closed whatever the outcome, in either branch.
                    stream.Close();
                }
            });
        }

        private readonly ObjectLocator _locator;

        public void NavigatedTo()
        {
            // достать из локатора вложения
            var attachViewModel = _locator.Get<AttachViewModel>();
            // If no list was registered, only the selected attachment is browsed.
            var attachs = _locator.Get<List<AttachViewModel>>();
            Attachs = new ObservableCollection<AttachViewModel>();
            
            if (attachs == null)
                attachs = new List<AttachViewModel> {attachViewModel};

            foreach (var attach in attachs)
            {
                // Non-image attachments are left out, so Attachs can be empty while Attach is
                // still set.
                if (attach.IsImage)
                    Attachs.Add(attach);
            }

            Attach = attachViewModel;
            Attach.LoadImage();
        }

        /// <summary>
        /// Атач
        /// </summary>
        public AttachViewModel Attach
        {
            get { return _attach; }
            set
            {
                _attach = value;

                // LoadImage is called directly on the new value, so assigning null throws a
                // NullReferenceException.
                _attach.LoadImage();
            }
        }

        public ObservableCollection<AttachViewModel> Attachs { get; set; }

        /// <summary>
        /// Сохранить изобажение
        /// </summary>
        public ICommand Save { get; set; }
    }
}
