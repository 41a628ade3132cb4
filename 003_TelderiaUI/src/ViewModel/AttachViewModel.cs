/*
 * Presents one mail attachment in the UI. It sorts the file by extension into an icon code, a
 * background color and one of four handling kinds, and it exposes commands that open or remove the
 * attachment. Opening sends External files to the web browser through a token redirect. Internal
 * images and media are instead downloaded through the attach getter and then shown in the image
 * browser or the media player. Init looks the bytes up in the cache and requests a scaled preview
 * for image types, while LoadImage fetches the full image on demand. Downloaded bytes are kept on
 * the shared Attach object and, when freshly downloaded, written to the cache handler; the view
 * learns of changes through PropertyChanged raised by name, mostly via the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using Telderia.Api;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.Services;

namespace Telderia.UI.ViewModel {
    public class AttachViewModel : NotificationObject {
        #region AttachmentType enum

        /// <summary>
        /// Decides what opening does: External goes to the browser, InternalImage to the in-app
        /// image browser, InternalMedia to the media player, and Unsupported only gets a message.
        /// </summary>
        public enum AttachmentType {
            External,
            InternalImage,
            InternalMedia,
            Unsupported
        }

        #endregion

        private readonly ApiHandlersFabric _handlersFabric;
        private readonly Mail _mail;
        /// <summary>
        /// The sibling attachments of the same mail, handed to the image browser so it can page
        /// through them.
        /// </summary>
        private readonly IEnumerable<AttachViewModel> _list;
        private readonly AttachmentType _attachmentType;
        private bool _isDownloadProgress;

        /// <summary>
        /// isRemoveAvailable only sets IsRemovable; the Remove command is built either way.
        /// </summary>
        public AttachViewModel(Mail mail, Attach attach, ApiHandlersFabric handlersFabric, IEnumerable<AttachViewModel> list, bool isRemoveAvailable = false) {
            Attach = attach;
            _handlersFabric = handlersFabric;
            _mail = mail;
            _list = list;
            // For "Report.PDF", FileName becomes "Report" and FileType ".pdf". A name with no
            // extension gets an empty FileType and lands in the default case.
            FileName = Path.GetFileNameWithoutExtension(Attach.FileName);
            string extension = Path.GetExtension(Attach.FileName);
            if (extension != null) FileType = extension.ToLower();

            HasPreview = false;
            // Unsupported is the starting kind, so archives and unknown extensions, which set no
            // kind below, stay Unsupported and only get the unknown-type message when opened.
            _attachmentType = AttachmentType.Unsupported;
            IsRemovable = isRemoveAvailable;
            // Matching uses the lower-cased extension, so case in the file name does not matter.
            // Only the listed extensions get a handling kind other than Unsupported.
            switch (FileType) {
                case ".doc":
                case ".dot":
                case ".docx":
                case ".dotx":
                case ".docm":
                case ".dotm":
                case ".txt":
                case ".rtf":
                    Icon = "g";
                    Background = new SolidColorBrush(new Color { A = 255, R = 52, G = 104, B = 209 });
                    _attachmentType = AttachmentType.External;
                    break;
                case ".xls":
                case ".xlt":
                case ".xla":
                case ".xlsx":
                case ".xltx":
                case ".xlsm":
                case ".xltm":
                case ".xlam":
                case ".xlsb":
                    Icon = "a";
                    Background = new SolidColorBrush(new Color { A = 255, R = 92, G = 164, B = 43 });
                    _attachmentType = AttachmentType.External;
                    break;
                case ".mp3":
                case ".wma":
                case ".wav":
                    Icon = "b";
                    _attachmentType = AttachmentType.InternalMedia;
                    break;
                case ".pdf":
                    Icon = "c";
                    Background = new SolidColorBrush(new Color { A = 255, R = 236, G = 53, B = 17 });
                    _attachmentType = AttachmentType.External;
                    break;
                // Only these three image formats are opened inside the app. The next group, gif
                // included, is opened externally, even though Init still treats gif as an image
                // for previews.
                case ".jpg":
                case ".jpeg":
                case ".png":
                    Icon = "i";
                    _attachmentType = AttachmentType.InternalImage;
                    break;
                case ".gif":
                case ".tif":
                case ".tiff":
                case ".ai":
                case ".psd":
                case ".bmp":
                    Icon = "i";
                    _attachmentType = AttachmentType.External;
                    break;
                case ".ppt":
                case ".pot":
                case ".pps":
                case ".ppa":
                case ".pptx":
                case ".potx":
                case ".ppsx":
                case ".ppam":
                case ".pptm":
                case ".potm":
                case ".ppsm":
                    Icon = "d";
                    Background = new SolidColorBrush(new Color { A = 255, R = 227, G = 86, B = 23 });
                    _attachmentType = AttachmentType.External;
                    break;
                case ".avi":
                case ".mpg":
                case ".mp4":
                case ".mov":
                    Icon = "f";
                    _attachmentType = AttachmentType.InternalMedia;
                    break;
                case ".zip":
                case ".rar":
                    Icon = "h";
                    break;
                default:
                    Icon = "e";
                    break;
            }
            // Cases that set no color, such as images, media, archives and unknown types, fall
            // back to this dark default. Init and the preview callback replace it with white once
            // a preview is shown.
            if (Background == null) Background = new SolidColorBrush(new Color { A = 255, R = 36, G = 37, B = 36 });
            

            // Bytes already on Attach skip the network and go straight to OpenAttach. Otherwise
            // the handling kind chooses between the browser redirect, a download, or the
            // unknown-type message.
            Open = new DelegateCommand(() => {
                if (Attach.Data == null || Attach.Data.Length == 0) {
                    if (_attachmentType == AttachmentType.External) {
                        AccountInfo accountInfo = _handlersFabric.AccountService.AccountInfo;
                        // The token request yields a redirect URI, and the attachment's server
                        // address is passed to it URL-encoded in the page parameter.
                        _handlersFabric.ExternalTokenGetter.GetExternalTokenAsync(RequestContext.UiMessage, new ExternalTokenParameters { AccountInfo = accountInfo }, result => {
                            if (result.Result == CallbackResults.Successful && !string.IsNullOrWhiteSpace(result.ResultObject.RedirectUri)) {
                                string href;
                                // Attachments whose IsTNEF equals 1 use the TNEF part path with
                                // TNEFID. All others use the plain attachment path with PartID and
                                // ContentType.
                                if (Attach.IsTNEF != 1)
                                    href = string.Format("/cgi-bin/getattach?id={0}&ct={1}&notype=1&mode=attachment&channel", Attach.PartID, Attach.ContentType);
                                else href = string.Format("/cgi-bin/get_tnef_part?id={0}&ct={1}&notype=1&tnef_id={2}&mode=tnef_attach&channel", Attach.PartID, Attach.ContentType, Attach.TNEFID);
                                
                                
                                // The relative path is prefixed with the host and the secure port
                                // from Constants, which gives an absolute address before it is
                                // encoded into the redirect.
                                href = string.Format("{0}:{1}{2}", "https://aj-https.webmail.example", Constants.BASE_PORT_SECURE, href);
                                string uri = string.Format("{0}&page={1}", result.ResultObject.RedirectUri, HttpUtility.UrlEncode(href));
                                // A malformed URI, or a failure to show the browser task, is
                                // swallowed, so the command then does nothing visible.
                                try {
                                    var webBrowserTask = new WebBrowserTask { Uri = new Uri(uri, UriKind.Absolute) };
                                    webBrowserTask.Show();
                                }
                                catch (Exception) {
                                }
                            }
                            else
                                Deployment.Current.Dispatcher.BeginInvoke(() => MessageBox.Show(Strings.Attach_MessageBox_ServerUnavailable_Text, Strings.Attach_MessageBox_Title, MessageBoxButton.OK));   
                        });
                    }
                    else if (_attachmentType == AttachmentType.InternalImage || _attachmentType == AttachmentType.InternalMedia) {
                        AccountInfo accountInfo = _handlersFabric.AccountService.AccountInfo;
                        var getter = _handlersFabric.AttachGetter;
                        // Set before the request and cleared first thing in AttachCallback, so
                        // LoadImage will not start a second download in the meantime.
                        IsDownloadProgress = true;
                        getter.DownloadAttachAsync(RequestContext.UiMessage, new AttachDownloadParameters {Attach = Attach, AttachmentHost = _mail.AttachmentHost, Tokens = accountInfo.Tokens}, AttachCallback);
                    }
                    else Deployment.Current.Dispatcher.BeginInvoke(() => MessageBox.Show(Strings.Attach_MessageBox_UnknownType_Text, Strings.Attach_MessageBox_Title, MessageBoxButton.OK));
                }
                else OpenAttach();
            });

            // Removal is delegated to the send-mail page's RemoveAttach command, with this view
            // model as the argument.
            Remove = new DelegateCommand(() => App.Locator.SendMailPageViewModel.RemoveAttach.Execute(this));
        }

        public void Init() {
            var accountInfo = _handlersFabric.AccountService.AccountInfo;
          
            // Only attachments with a PartID can be requested. This cache-only lookup fills
            // Attach.Data when cached bytes are non-empty, so a later Open can skip the download.
            if (!string.IsNullOrEmpty(Attach.PartID)) {
                _handlersFabric.AttachGetter.DownloadAttachAsync(RequestContext.UiMessage, new AttachDownloadParameters {Attach = Attach, AttachmentHost = _mail.AttachmentHost, Tokens = accountInfo.Tokens, Mode = DownloadAttachMode.Normal, ScaleFactor = PlatformHelper.ScreenScale, Source = DataSource.CacheOnly}, result => {
                    if (result.ResultObject != null && result.ResultObject.Length != 0) Attach.Data = result.ResultObject;
                    // IsInCache reflects whatever Data holds afterwards, including bytes set
                    // earlier. It is announced on the dispatcher because the callback may run off
                    // the UI thread.
                    IsInCache = Attach.Data != null;
                    Deployment.Current.Dispatcher.BeginInvoke(() => RaisePropertyChanged("IsInCache"));
                });
            }

            // gif is listed here, so gif files get a preview even though opening them is External.
            switch (FileType) {
                case ".jpg":
                case ".jpeg":
                case ".png":
                case ".gif":
                    IsImage = true;
                    if (!string.IsNullOrEmpty(Attach.PartID))
                        _handlersFabric.AttachGetter.DownloadAttachAsync(RequestContext.UiMessage, new AttachDownloadParameters { Attach = Attach, AttachmentHost = _mail.AttachmentHost, Tokens = accountInfo.Tokens, Mode = DownloadAttachMode.Preview, ScaleFactor = PlatformHelper.ScreenScale }, AttachPreviewCallback);
                    else {
                        if (Attach.Data == null) break;
                        var bi = new BitmapImage();
                        bi.SetSource(new MemoryStream(Attach.Data));
                        Preview = bi;
                        HasPreview = true;
                        Background = new SolidColorBrush(new Color { A = 255, R = 255, G = 255, B = 255 });
                        RaisePropertyChanged("Preview");
                        RaisePropertyChanged("HasPreview");
                        RaisePropertyChanged("Background");
                    }
                    break;
            }
        }

        /// <summary>
        /// Completes the Open command's download. Progress is cleared on the dispatcher whatever
        /// the outcome, a no-network result stops there, and any result other than Successful or
        /// FromCache ends with no further action.
        /// </summary>
        private void AttachCallback(CallbackResult<byte[]> result) {
            Deployment.Current.Dispatcher.BeginInvoke(() => IsDownloadProgress = false);
            if (AuthChecker.CheckNoNetwork(result)) return;
            if (result.Result == CallbackResults.Successful || result.Result == CallbackResults.FromCache) {
                Attach.Data = result.ResultObject;
                // Only Success results are written to the cache; FromCache keeps the data in
                // memory only.
                if (result.Result == CallbackResults.Successful) _handlersFabric.CacheHandler.SaveFile(Attach);
                IsInCache = Attach.Data != null;
                Deployment.Current.Dispatcher.BeginInvoke(() => RaisePropertyChanged("IsInCache"));
                // Opening is queued after the IsInCache notice, and OpenAttach picks the media
                // player or the image browser from the handling kind.
                Deployment.Current.Dispatcher.BeginInvoke(OpenAttach);
            }
        }

        /// <summary>
        /// A failed preview falls back to the full bytes on Attach, which the cache-only lookup in
        /// Init may already have filled. With no bytes the icon stays.
        /// </summary>
        private void AttachPreviewCallback(CallbackResult<byte[]> result) {
            if (result.Result == CallbackResults.Successful || result.Result == CallbackResults.FromCache) {
                Deployment.Current.Dispatcher.BeginInvoke(() => {
                    try {
                        var bi = new BitmapImage();
                        bi.SetSource(new MemoryStream(result.ResultObject));
                        Preview = bi;
                        HasPreview = true;
                        Background = new SolidColorBrush(new Color { A = 255, R = 255, G = 255, B = 255 });
                        RaisePropertyChanged("Preview");
                        RaisePropertyChanged("HasPreview");
                        RaisePropertyChanged("Background");
                    }
                    catch (Exception) {}
                });
            }
            else
                Deployment.Current.Dispatcher.BeginInvoke(() => {
                    if (Attach.Data == null) return;
                    var bi = new BitmapImage();
                    bi.SetSource(new MemoryStream(Attach.Data));
                    Preview = bi;
                    HasPreview = true;
                    Background = new SolidColorBrush(new Color { A = 255, R = 255, G = 255, B = 255 });
                    RaisePropertyChanged("Preview");
                    RaisePropertyChanged("HasPreview");
                    RaisePropertyChanged("Background");
                });
        }

        /// <summary>
        /// Every kind other than InternalMedia and InternalImage, External included, gets the
        /// unknown-type message here.
        /// </summary>
        private void OpenAttach() {
            if (_attachmentType == AttachmentType.InternalMedia) OpenMedia();
            else if (_attachmentType == AttachmentType.InternalImage) LaunchImageViewer();
            else Deployment.Current.Dispatcher.BeginInvoke(() => MessageBox.Show(Strings.Attach_MessageBox_UnknownType_Text, Strings.Attach_MessageBox_Title, MessageBoxButton.OK));
        }

        /// <summary>
        /// Loads the full-size image at most once. It returns early for non-images, when an image
        /// is already set, during a download, or after a failure; nothing in this class clears
        /// ImageFailed.
        /// </summary>
        public void LoadImage() {
            if (!IsImage || Image != null || IsDownloadProgress || ImageFailed) return;

            // Bytes already present, from the cache lookup or an earlier Open, are decoded
            // synchronously without any request.
            if (Attach.Data != null && Attach.Data.Length != 0) {
                var bitmapImage = new BitmapImage();
                bitmapImage.SetSource(new MemoryStream(Attach.Data));
                Image = bitmapImage;
                RaisePropertyChanged("Image");
                return;
            }

            AccountInfo accountInfo = _handlersFabric.AccountService.AccountInfo;
            var getter = _handlersFabric.AttachGetter;
            IsDownloadProgress = true;
            getter.DownloadAttachAsync(RequestContext.UiMessage, new AttachDownloadParameters {Attach = Attach, AttachmentHost = _mail.AttachmentHost, Tokens = accountInfo.Tokens}, result => Deployment.Current.Dispatcher.BeginInvoke(() => {
                IsDownloadProgress = false;
                if (AuthChecker.CheckNoNetwork(result)) return;
                // Data is assigned before the cache is saved, so SaveFile writes this download.
                Attach.Data = result.ResultObject;
                if (result.Result == CallbackResults.Successful) _handlersFabric.CacheHandler.SaveFile(Attach);
                if (Attach.Data != null && Attach.Data.Length != 0) {
                    try {
                        var bitmapImage = new BitmapImage();
                        bitmapImage.SetSource(new MemoryStream(Attach.Data));
                        Image = bitmapImage;
                        IsInCache = true;
                        RaisePropertyChanged("Image");
                        RaisePropertyChanged("IsInCache");
                    }
                    catch (Exception) {
                        ImageFailed = true;
                        RaisePropertyChanged("ImageFailed");
                    }
                }
                else {
                    ImageFailed = true;
                    RaisePropertyChanged("ImageFailed");
                }
            })
            );
        }

        #region Attach

        /// <summary>
        /// These are plain auto-properties that raise nothing, including IsInCache, Preview,
        /// HasPreview, Background, Image and ImageFailed. Every assignment the view must see is
        /// therefore followed by a RaisePropertyChanged with the property's name.
        /// </summary>
        public Attach Attach { get; set; }

        public ICommand Open { get; set; }
        public string FileName { get; set; }

        public string FileType { get; set; }

        public string Icon { get; set; }

        public SolidColorBrush Background { get; set; }

        public bool IsInCache { get; set; }

        #endregion

        #region Image

        public bool IsImage { get; set; }
        public bool HasPreview { get; set; }
        public ImageSource Preview { get; set; }
        public ImageSource Image { get; set; }
        public bool ImageFailed { get; set; }

        #endregion

        #region Open

        private void OpenMedia() {
            if (Attach.Data == null) return;
            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication()) {
                // FileMode.Create overwrites any earlier file with the same PartID. The stream is
                // closed before the player is launched, so the written bytes are in the file when
                // it is read.
                IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream(Attach.PartID, FileMode.Create, FileAccess.Write, isoFile);
                isoStream.Write(Attach.Data, 0, Attach.Data.Length);
                isoStream.Close();
                // The relative URI names the isolated-storage file just written;
                // MediaLocationType.Data tells the launcher to read it from app storage.
                var mediaPlayerLauncher = new MediaPlayerLauncher { Media = new Uri(Attach.PartID, UriKind.Relative), Location = MediaLocationType.Data, Controls = MediaPlaybackControls.Stop | MediaPlaybackControls.Pause, Orientation = MediaPlayerOrientation.Landscape };
                mediaPlayerLauncher.Show();
            }
        }

        /// <summary>
        /// Passes the whole sibling list plus this item, so the image browser can show this
        /// attachment among the others.
        /// </summary>
        private void LaunchImageViewer() {
            PageNavigationHelper.ShowImageBrowserPage(_list, this);
        }

        #endregion

        #region RemoveAttach

        public bool IsRemovable { get; private set; }

        public ICommand Remove { get; set; }

        #endregion

        #region IsDownloadProgress

        /// <summary>
        /// Raises its own change notice on every set, even when the value is unchanged.
        /// </summary>
        public bool IsDownloadProgress {
            get { return _isDownloadProgress; }
            set {
                _isDownloadProgress = value; 
                RaisePropertyChanged("IsDownloadProgress");
            }
        }
        #endregion
    }
}
