/*
 * Shows one mail: a subject whose font shrinks to fit, a details toggle, and a body rendered in an
 * embedded WebBrowser from an HTML template. Touch manipulations on the browser's inner Border,
 * along with the "scroll" JSON messages the page script sends, move an outer ScrollViewer between
 * zero and HeaderGrid's height, either directly or through a DispatcherTimer animation. Script
 * notifications also open mailto links in the compose page and download inline attachment images,
 * which go back to the page through SetPicture. Horizontal flicks and prev/next taps step through
 * ReadItem, which the owner must assign before any of them fire.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using LinqToVisualTree;
using Telderia.Api;
using Telderia.Api.Network;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.Services;
using Telderia.UI.View.Pages;
using Telderia.UI.ViewModel;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;
using Newtonsoft.Json;
using Toolkit.Extensions;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Telderia.Api.Parameters;
using System.Linq;
using Toolkit;
using Toolkit.Application;
using System.Text.RegularExpressions;

namespace Telderia.UI.View.Controls
{
    public partial class ReadMailProxyControl : UserControl
    {
        /// <summary>
        /// The page current when the control loaded; it is kept so the same page's
        /// OrientationChanged can be unsubscribed on Unload.
        /// </summary>
        private PhoneApplicationPage _parentPage;

        /// <summary>
        /// Setting Body re-renders the browser through BodyPropertyChanged; the callback runs only
        /// when the value actually changes, so assigning the same string twice does not reload.
        /// </summary>
        public static readonly DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(string), typeof(ReadMailProxyControl), new PropertyMetadata(null, BodyPropertyChanged));

        private GestureListener _gestureService;

        private static void BodyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ReadMailProxyControl)sender).ShowBody((string)e.NewValue);
        }

        /// <summary>
        /// The page (Html/MailBody.html) a body is shown in: its script reports to
        /// WebBrowserControl_ScriptNotify and answers SetPicture and GetYOffset.
        /// </summary>
        private static readonly string BodyPage = new System.IO.StreamReader(typeof(ReadMailProxyControl).Assembly.GetManifestResourceStream("Telderia.UI.Html.MailBody.html")).ReadToEnd();

        /// <summary>
        /// Inserts the body into the template at the "{body}" placeholder and loads the result as a
        /// string; a null body leaves the current page as it is.
        /// </summary>
        private void ShowBody(string body)
        {
            if (body == null) return;
            WebBrowserControl.NavigateToString(BodyPage.Replace("{body}", body));
        }

        public string Body
        {
            get { return GetValue(BodyProperty) as string; }
            set { SetValue(BodyProperty, value); }
        }

        public ReadMailProxyControl()
        {
            InitializeComponent();
            SubjectTextBlock.SizeChanged += SubjectTextBlock_SizeChanged;

            Loaded += ReadMailProxyControl_Loaded;
            Unloaded += ReadMailProxyControl_Unloaded;

            WebBrowserControl.Loaded += WebBrowserControl_Loaded;
            WebBrowserControl.Unloaded += WebBrowserControl_Unloaded;

            // The near-zero interval makes each tick move the offset by 10 as often as the
            // dispatcher allows, which produces the animated scroll.
            Timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(0.001)
            };
            Timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Must be set by the owner before flicks, taps or prev/next clicks, since those handlers
        /// call it without a null check.
        /// </summary>
        public Toolkit.Controls.IReadItem ReadItem { get; set; }

        private void SubjectTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DecreaseFonsizeSubject();
        }
        /// <summary>
        /// Maximum subject height in pixels before DecreaseFonsizeSubject starts shrinking the
        /// font.
        /// </summary>
        private double subjectHeight = 133.0;

        /// <summary>
        /// Measures the subject at its current width with unlimited height, then lowers the font
        /// one point and measures again until it fits or the size drops to 20 or below. Starting
        /// from the 50.667 set by ClearPage, the smallest possible size is 19.667.
        /// </summary>
        private void DecreaseFonsizeSubject()
        {
            SubjectTextBlock.Measure(new Size(SubjectTextBlock.ActualWidth, double.PositiveInfinity));
            if (SubjectTextBlock.DesiredSize.Height > subjectHeight && SubjectTextBlock.FontSize > 20)
            {
                SubjectTextBlock.FontSize--;
                DecreaseFonsizeSubject();
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance; it fires on the first "scroll" message after
        /// each navigation.
        /// </summary>
        public static Action OnBodyLoaded;
        
        private double _scrollTop;

        private DispatcherTimer Timer { get; set; }

        private void MoveScroll(bool isUp)
        {
            // Seeds the animation from the real offset so the steps continue from where a drag
            // left it.
            CurrentVerticalOffset = scrollviewer.VerticalOffset;
            _isUp = isUp;
            // Restarting the timer lets a new direction take over an animation that is already
            // running.
            if (Timer.IsEnabled)
                Timer.Stop();
            Timer.Start();
        }

        /// <summary>
        /// Running target of the animation, advanced by Timer_Tick and separate from the
        /// ScrollViewer's own offset.
        /// </summary>
        private double CurrentVerticalOffset { get; set; }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Ends the animation once the ScrollViewer reaches the end in the current direction:
            // ScrollableHeight when moving up, zero when moving down.
            if ((_isUp && scrollviewer.VerticalOffset.Equals(scrollviewer.ScrollableHeight)) || (!_isUp && scrollviewer.VerticalOffset.Equals(0.0)))
            {
                _isUp = false;
                Timer.Stop();
                return;
            }
            if (_isUp)
            {
                // Upward steps are capped at HeaderGrid's height; for example, with the offset at
                // 95 and a 100-pixel header, the next tick lands on 100 instead of 105.
                CurrentVerticalOffset += 10;
                if (CurrentVerticalOffset > HeaderGrid.ActualHeight)
                    CurrentVerticalOffset = HeaderGrid.ActualHeight;
            }
            else
            {
                CurrentVerticalOffset -= 10;
                if (CurrentVerticalOffset < 0.0)
                    CurrentVerticalOffset = 0.0;
            }
            scrollviewer.ScrollToVerticalOffset(CurrentVerticalOffset);
        }
        /// <summary>
        /// Current zoom and width come from the page's "scroll" messages; the _start values are the
        /// baselines taken from the first such message after a navigation, and flicks compare
        /// against them.
        /// </summary>
        private double _zoom = 1.0;
        private double _startzoom = 1.0;
        double _startwidth=480.0;
        double _width=480.0;
        /// <summary>
        /// Starts true so that no baseline is recorded before the first navigation;
        /// WebBrowserControl_Navigated clears it.
        /// </summary>
        bool _isLoaded = true;

        private void ReadMailProxyControl_Loaded(object sender, RoutedEventArgs e)
        {
            _parentPage = Application.Current.CurrentPage();
            // The handler is removed in Unloaded with a new delegate of the same target and
            // method, which C# delegate equality treats as identical.
            _parentPage.OrientationChanged += new EventHandler<OrientationChangedEventArgs>(ReadMailProxyControl_OrientationChanged);
        }

        private void ReadMailProxyControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_parentPage == null)
                return;
            _parentPage.OrientationChanged -= new EventHandler<OrientationChangedEventArgs>(ReadMailProxyControl_OrientationChanged);
        }

        private void ReadMailProxyControl_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // Landscape orientations select the "Horizontal" visual state; every other orientation
            // selects "Vertical".
            switch (e.Orientation)
            {
                case PageOrientation.LandscapeLeft:
                case PageOrientation.LandscapeRight:
                    VisualStateManager.GoToState(this, "Horizontal", true);
                    break;
                default:
                    VisualStateManager.GoToState(this, "Vertical", true);
                    break;
            }
        }

        /// <summary>
        /// Обработка флика
        /// </summary>
        private void gestureService_Flick(object sender, FlickGestureEventArgs e)
        {      
            // Paging happens only while the body is not zoomed in. On Windows Phone 8 this means
            // the reported width is at least its baseline; elsewhere it means the zoom is no
            // larger than its baseline. A flick with negative horizontal velocity goes to the next
            // item, otherwise to the previous one.
            if (e.Direction == System.Windows.Controls.Orientation.Horizontal)
            {
                if (PlatformHelper.IsWinPhone8)
                {
                    if (_startwidth <= _width)
                    {
                        if (e.HorizontalVelocity < 0)
                            ReadItem.GoNext();
                        else
                            ReadItem.GoPrev();
                    }
                }
                else
                {
                    if (_startzoom >= _zoom)
                    {
                        if (e.HorizontalVelocity < 0)
                            ReadItem.GoNext();
                        else
                            ReadItem.GoPrev();
                    }
                }
            }
        }

        /// <summary>
        /// The browser's inner Border that the manipulation and double-tap handlers are attached
        /// to.
        /// </summary>
        private Border _border;

        /// <summary>
        /// Drives the header from the live drag. A pinch at offset 0 starts the upward animation,
        /// and any pinch stops there. Otherwise the drag moves the outer offset through MoveTitle:
        /// an upward drag while the header is still partly shown, or a downward drag once the page
        /// script reports the body at its top.
        /// </summary>
        private void Border_ManipulationDelta(object sender, System.Windows.Input.ManipulationDeltaEventArgs e)
        {
            // проверяем, что нас не листают по горизонтали
            if (Math.Abs(e.CumulativeManipulation.Translation.X) > Math.Abs(e.CumulativeManipulation.Translation.Y) * 2)
                return;

            // The check against twice the vertical movement means, for example, that a drag of 30
            // across and 10 down is treated as horizontal and left to the browser.
            if (e.DeltaManipulation != null)
            {
                if (e.CumulativeManipulation.Scale.X != 0 || e.CumulativeManipulation.Scale.Y != 0)
                {
                    // A pinch is only taken over when the outer view is at its top; in that case
                    // the header is scrolled away by the timer animation.
                    if (scrollviewer.VerticalOffset == 0)
                    {
                        MoveScroll(true);
                        e.Handled = true;
                    }
                    return;
                }
                else
                    // если нет сдвига по вертикали, то мы ничего не трогаем
                    if (e.DeltaManipulation.Translation.X != 0 && e.DeltaManipulation.Translation.Y == 0
                        || e.DeltaManipulation.Translation.X == 0 && e.DeltaManipulation.Translation.Y == 0)
                        return;
                // если мы свайпим вверх и scroll.ScrollOffset < header.Y
                if (e.DeltaManipulation.Translation.Y < 0)
                {
                    // A drag delta of -15 at offset 40 moves the offset to 55, because MoveTitle
                    // subtracts the delta.
                    if (scrollviewer.VerticalOffset < HeaderGrid.ActualHeight)
                    {
                        MoveTitle(e.DeltaManipulation.Translation.Y);
                        e.Handled = true;
                    }
                }
                else
                    // если тянем вниз, скролл не в нуле, а браузер прокручен в самый верх
                    if (scrollviewer.VerticalOffset != 0 && GetOffset().Equals("0"))
                    {
                        MoveTitle(e.DeltaManipulation.Translation.Y);
                        e.Handled = true;
                    }
            }
        }

        /// <summary>
        /// Finishes a gesture with the timer animation, so the header ends either fully hidden or
        /// fully shown rather than part way. Pinches are ignored, and so is any drag that moved
        /// more than an eighth of the control's width sideways; at 480 pixels wide, that limit is
        /// 60.
        /// </summary>
        private void Border_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (e.TotalManipulation.Scale.X != 0 || e.TotalManipulation.Scale.Y != 0)
                return;

            // поставим ограничения: если мы скролим по горизонтали, то ничего не делаем
            if (Math.Abs(e.TotalManipulation.Translation.X) > this.ActualWidth / 8)
                return;

            // проверяем, что нас не листают по горизонтали
            if (Math.Abs(e.TotalManipulation.Translation.X) > Math.Abs(e.TotalManipulation.Translation.Y) * 2)
                return;

            // если мы свайпим вверх и scroll.ScrollOffset < header.Y
            if (e.TotalManipulation.Translation.Y < 0)
            {
                if (scrollviewer.VerticalOffset < HeaderGrid.ActualHeight)
                {
                    MoveScroll(true);
                    e.Handled = true;
                }
            }
            else
                // если тянем вниз, скролл не в нуле, а браузер прокручен в самый верх
                if (e.TotalManipulation.Translation.Y > 0 && scrollviewer.VerticalOffset != 0 && GetOffset().Equals("0"))
                {
                    MoveScroll(false);
                    e.Handled = true;
                }
        }

        /// <summary>
        /// Remembers the double tap so that the next "scroll" message reporting scrollTop above 0
        /// hides the header.
        /// </summary>
        private void Border_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            _isDoubleTapOccured = true;
        }
        bool _isDoubleTapOccured = false;
        private void WebBrowserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Attaches the handlers to the last Border among the browser's visual descendants;
            // WebBrowserControl_Unloaded removes the same three.
            _border = WebBrowserControl.Descendants<Border>().Last() as Border;
            if (_border == null) return;
            _border.ManipulationCompleted += Border_ManipulationCompleted;
            _border.ManipulationDelta += Border_ManipulationDelta;
            _border.DoubleTap += Border_DoubleTap;
            _gestureService = GestureService.GetGestureListener(_border);
        }

        #region method WebBrowserControl_OnNavigating(object sender, NavigatingEventArgs e)
        /// <summary>
        /// Any target whose text contains "http" is cancelled here and opened in the system browser
        /// instead, so the control only ever shows the body string it was given.
        /// </summary>
        private void WebBrowserControl_OnNavigating(object sender, NavigatingEventArgs e)
        {
            if (e.Uri.ToString().Contains("http"))
            {
                e.Cancel = true;
                var browserTask = new WebBrowserTask();
                browserTask.Uri = new Uri(e.Uri.ToString(), UriKind.Absolute);
                browserTask.Show();
            }
        }
        #endregion

        /// <summary>
        /// Clearing _isLoaded makes the next "scroll" message record new zoom and width baselines
        /// and fire OnBodyLoaded. The body panel becomes visible only when the rendered HTML is
        /// longer than 100 characters.
        /// </summary>
        private void WebBrowserControl_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            _isLoaded = false;
            var html = WebBrowserControl.SaveToString();
            if (!string.IsNullOrEmpty(html) && html.Length > 100)
            {
                BodyPanel.Visibility = Visibility.Visible;
            }
        }

        private void WebBrowserControl_ScriptNotify(object sender, NotifyEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Value))
                return;

            // The text after the 7-character "mailto:" prefix is URL-decoded and turned into a new
            // outgoing mail.
            if (e.Value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                string value = System.Net.HttpUtility.UrlDecode(e.Value.Substring(7));

                MailViewModel mailVm = new MailViewModel(new Mail(), null, null, null);
                mailVm.MailHeader = new Mail();
                // For "mailto:a@b?subject=Hi", the part before "?" becomes To and Subject becomes
                // "Hi". A "to" parameter in the query overrides that address, and a parsing error
                // keeps whatever was set before it.
                if (value.Contains("?"))
                {
                    string emailadress = value.Substring(0, value.IndexOf("?", StringComparison.Ordinal));
                    mailVm.MailHeader.To = emailadress;
                    try
                    {
                        Dictionary<string, string> uriParams = value.ParseUriParams();
                        if (uriParams.ContainsKey("subject"))
                            mailVm.MailHeader.Subject = uriParams["subject"];
                        if (uriParams.ContainsKey("body"))
                            mailVm.Mail.Let_Body = uriParams["body"];
                        if (uriParams.ContainsKey("to"))
                            mailVm.MailHeader.To = uriParams["to"];
                        if (uriParams.ContainsKey("cc"))
                            mailVm.MailHeader.CC = uriParams["cc"];
                    }
                    catch
                    {
                    }
                }
                else
                {
                    mailVm.MailHeader.To = value;
                }
                PageNavigationHelper.ShowWriteMailPage(SendType.New, mailVm, PageNavigationHelper.NavigateMethod.Navigate);
            }
            else if (e.Value.Length > 4 && e.Value.Substring(0,4) == "cmd:")
            {
                // Expects pairs separated by "|", each an attachment id followed by its URL. If
                // the count is odd, the whole message is ignored.
                var cmds = e.Value.Substring(4).Split(new [] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (cmds.Length % 2 == 0)
                {
                    var account = App.Locator.ApiHandlersFabric.AccountService.AccountInfo;

                    for (int i = 0; i < cmds.Length / 2; i++)
                    {
                        var attachid = System.Net.HttpUtility.HtmlDecode(cmds[i * 2]);
                        var param = cmds[i * 2 + 1];

                        // Rewrites a matching attachment URL to "host|id|mime|name". A URL that
                        // does not match keeps its original text, so it normally fails the
                        // four-part check below and is skipped.
                        param = new Regex("(http|https)://(?<host>[^//]*)/cgi-bin/readmsg\\?id=(?<id>[0-9\\;]+)&mode=attachment&bs=([^&]+)&bl=([^&]+)&ct=(?<mime>[^&]+)&cn=(?<name>[^\"]*)")
                        .Replace(param, "${host}|${id}|${mime}|${name}");

                        var part = param.Split(new[] { '|' });
                        if (part.Length == 4)
                        {
                            var attachHost = part[0];
                            var id = part[1];
                            // The ct value stays URL-encoded through the regex, so it is decoded
                            // here; for example, "image%2Fpng" becomes "image/png".
                            var mime = System.Net.HttpUtility.UrlDecode(part[2]);
                            var name = part[3];
                            App.Locator.ApiHandlersFabric.AttachGetter.DownloadAttachAsync(RequestContext.UiMessage,
                                    new AttachDownloadParameters()
                                    {
                                        Attach = new Attach() { PartID = id, FileName = name },
                                        AttachmentHost = attachHost,
                                        Tokens = account.Tokens,
                                        Mode = DownloadAttachMode.Inletterimage
                                    },
                                    (CallbackResult<byte[]> data) =>
                                    {
                                        // Only a successful or cached download is sent to the
                                        // page; any other result leaves the placeholder unchanged.
                                        if (data.Result == CallbackResults.Successful || data.Result == CallbackResults.FromCache)
                                        {
                                            var base64data = Convert.ToBase64String(data.ResultObject);
                                            // The callback may run off the UI thread, and the
                                            // WebBrowser must be scripted on the UI thread, so the
                                            // call is dispatched; any exception from InvokeScript
                                            // is swallowed.
                                            Dispatcher.BeginInvoke(() =>
                                            {
                                                try
                                                {
                                                    var browser = sender as Microsoft.Phone.Controls.WebBrowser;
                                                    if (browser != null)
                                                        browser.InvokeScript("SetPicture", attachid, mime, base64data);
                                                }
                                                catch (Exception)
                                                {
                                                }
                                            });                                            
                                        }
                                    });
                        }
                    }
                }
            }
            else if (e.Value.Contains("type"))
            {
                // Any notification containing "type" is read as a flat string-to-string JSON
                // object, and it is handled only when it has an actual "type" key.
                Dictionary<string, string> json = JsonConvert.DeserializeObject<Dictionary<string, string>>(e.Value);
                if (json.ContainsKey("type"))
                {
                    ParseJsonValue(json);
                }   
            }
        }

        private void WebBrowserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_border == null) return;
            _border.ManipulationCompleted -= Border_ManipulationCompleted;
            _border.ManipulationDelta -= Border_ManipulationDelta;
            _border.DoubleTap -= Border_DoubleTap;
        }

        /// <summary>
        /// Asks the page script for its vertical scroll position as text. Callers compare the
        /// result with "0", and the empty string returned on a script error never matches.
        /// </summary>
        private string GetOffset()
        {
            try
            {
                return WebBrowserControl.InvokeScript("GetYOffset").ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void ParseJsonValue(Dictionary<string, string> messages)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            string type = messages["type"];
            switch (type)
            {
                case "scroll":
                    {
                        // OnBodyLoaded fires only on the first message after a navigation, while
                        // _isLoaded is still false.
                        if (OnBodyLoaded != null && !_isLoaded) OnBodyLoaded();
                        if (messages.ContainsKey("scrollTop"))
                        {
                            // Values are parsed with the invariant culture, so the page's dot
                            // decimals read the same under any phone locale.
                            double.TryParse(messages["scrollTop"], NumberStyles.Number | NumberStyles.AllowCurrencySymbol, ci, out _scrollTop);
                            if (_isDoubleTapOccured && _scrollTop > 0)
                                if (scrollviewer.VerticalOffset < HeaderGrid.ActualHeight - 2)
                                {
                                    _isDoubleTapOccured = false;
                                    MoveScroll(true);
                                } 
                        }
                        if (messages.ContainsKey("zoom"))
                        {
                            double.TryParse(messages["zoom"], NumberStyles.Number | NumberStyles.AllowCurrencySymbol, ci, out _zoom);
                            if (!_isLoaded)
                            {
                                _startzoom = _zoom;
                            }
                        }
                        if (messages.ContainsKey("width")){
                            double.TryParse(messages["width"], NumberStyles.Number | NumberStyles.AllowCurrencySymbol, ci, out _width);
                            if (!_isLoaded)
                            {
                                _startwidth = _width;
                            }
                        }
                        // Set only at the end, so both the zoom and width baselines come from the
                        // same first message.
                        _isLoaded = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves the outer offset against the drag delta and clamps it to the range from 0 to
        /// HeaderGrid's height. For example, at offset 90 with a 100-pixel header, a delta of -20
        /// gives 110, which is clamped to 100.
        /// </summary>
        private void MoveTitle(double y)
        {
            var nextOffset = scrollviewer.VerticalOffset;
            nextOffset -= y;
            if (nextOffset <= HeaderGrid.ActualHeight)
            {
                if (nextOffset < 0)
                {
                    scrollviewer.ScrollToVerticalOffset(0);
                    return;
                }
                scrollviewer.ScrollToVerticalOffset(nextOffset);
            }
            else
            {
                scrollviewer.ScrollToVerticalOffset(HeaderGrid.ActualHeight);
                return;
            }
        }

        /// <summary>
        /// Скролл наверх
        /// </summary>
        public void ScrollTop()
        {
            scrollviewer.ScrollToVerticalOffset(0);
        }

        private bool _isUp;

        /// <summary>
        /// Обработка кнопки Показать/Скрыть 
        /// </summary>
        private void ShowHideButtonOnTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            TextBlock newText = new TextBlock();

            newText.Measure(new Size(100, 200));

            // The sender line and DetailsPanel are always shown or hidden together, and the button
            // text is switched to the opposite action.
            if (FromTexBlock.Visibility.Equals(Visibility.Visible))
            {
                FromTexBlock.Visibility = Visibility.Collapsed;
                DetailsPanel.Visibility = Visibility.Collapsed;
                ShowHideButton.Content = Strings.ReadMail_Menu_ShowDetails;
            }
            else
            {
                FromTexBlock.Visibility = Visibility.Visible;
                DetailsPanel.Visibility = Visibility.Visible;
                ShowHideButton.Content = Strings.ReadMail_Menu_HideDetails;
            }
        }

        /// <summary>
        /// The sender opens in the profile page.
        /// </summary>
        private void FromTexBlock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Requires DataContext to be a MailViewModel; the address taken from the full From
            // text is passed to the contact navigation command.
            App.Locator.ReadMailPageViewModel.NavigateToContact.Execute(((MailViewModel)DataContext).MailHeader.FromFull.ExtractEmail());
        }

        private void Prev_OnClick(object sender, EventArgs e)
        {
            ReadItem.GoPrev();
            ClearPage();
        }

        private void Next_OnClick(object sender, EventArgs e)
        {
            ReadItem.GoNext();
            ClearPage();
        }

        /// <summary>
        /// Restores the subject's starting font size so that DecreaseFonsizeSubject can fit the
        /// next mail's subject from the full size again.
        /// </summary>
        private void ClearPage()
        {
            SubjectTextBlock.FontSize = 50.667;
        }

        private void PrevTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ReadItem.GoPrev();
            ClearPage();
        }

        private void NextTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ReadItem.GoNext();
            ClearPage();
        }
    }
}
