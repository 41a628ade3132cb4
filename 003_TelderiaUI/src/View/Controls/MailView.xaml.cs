/*
 * Hosts a message body in a WebBrowser placed inside a ScrollViewer below a title panel, and
 * coordinates the two scrolls. Manipulation handlers on a Border inside the browser move the outer
 * ScrollViewer between 0 and the title panel's height. They do this either directly while the
 * finger drags or with a timer-driven glide after the gesture ends. Showing the title again is
 * allowed only while the page script reports its own Y offset as "0". Script notifications from
 * the page open mailto links in a compose page, fetch inline attachment images and hand them back
 * as base64, and report scroll, zoom and width as JSON. Navigations to http addresses are opened
 * in the phone's web browser task instead.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Telderia.Api.Network;
using Telderia.Model;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Telderia.UI.Services;
using Telderia.UI.ViewModel;
using Newtonsoft.Json;
using LinqToVisualTree;
using Toolkit.Extensions;
using SendType = Telderia.Model.SendType;
using StringSplitOptions = System.StringSplitOptions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Telderia.UI.View.Controls
{
    public partial class MailView
    {
        private PhoneApplicationPage _parentPage;
        /// <summary>
        /// Zoom and width come from the page's scroll reports; the start values keep the first
        /// report after each navigation.
        /// </summary>
        private double _zoom = 1;
        private double _startzoom = 1;
        private double _startwidth = 480;
        private double _width = 480;
        /// <summary>
        /// Cleared by each Navigated and set again by the next scroll report. While it is false,
        /// that report raises OnBodyLoaded and records the start zoom and width.
        /// </summary>
        private bool _isLoaded = true; 
        private GestureListener _gestureService;
        private Border _border;
        /// <summary>
        /// Last scrollTop reported by the page; only whether it is above zero is used, to gate the
        /// double-tap glide.
        /// </summary>
        private double _scrollTop = 0;
        private bool _isUp;
        /// <summary>
        /// Set by a double tap and consumed by the next scroll report with a positive scrollTop
        /// while the title is still partly visible.
        /// </summary>
        private bool _isDoubleTapOccured;
        /// <summary>
        /// Static, so it is shared by every instance; it is raised on the first scroll report after
        /// a navigation.
        /// </summary>
        public static Action OnBodyLoaded;

        public MailView()
        {
            InitializeComponent();
            // With this very short interval the ticks come as often as the dispatcher runs them,
            // and each tick is one 10-pixel step of the glide.
            Timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(0.001) };
            Timer.Tick += Timer_Tick;
        
        }
        #region Fix ios scroll 

        private System.Windows.Threading.DispatcherTimer Timer { get; set; }
        private double CurrentVerticalOffset { get; set; }

        /// <summary>
        /// Starts a glide from the current offset, up toward the title panel's height or down
        /// toward 0. Restarting the timer replaces any glide in progress with the new direction and
        /// starting point.
        /// </summary>
        private void MoveScroll(bool isUp)
        {
            CurrentVerticalOffset = scrollviewer.VerticalOffset;
            _isUp = isUp;
            if (Timer.IsEnabled)
            {
                Timer.Stop();
            }
            Timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
        
            // Stops once the target is reached; an upward glide counts as done 2 pixels short of
            // the panel height, the same tolerance the gesture handlers use. For example, with a
            // panel of 120 and a start at 95, the ticks request 105, 115 and then 120 after
            // clamping, and the glide stops once the viewer reports at least 118.
            if ((_isUp && scrollviewer.VerticalOffset >= TitlePanel.ActualHeight - 2)
                || (!_isUp && scrollviewer.VerticalOffset == 0))
            {
                _isUp = false;
                Timer.Stop();
                return;
            }

            if (_isUp)
            {
                CurrentVerticalOffset += 10;
                if (CurrentVerticalOffset > TitlePanel.ActualHeight)
                {
                    CurrentVerticalOffset = TitlePanel.ActualHeight;
                }
                
            }
            else
            {
                CurrentVerticalOffset -= 10;
                if (CurrentVerticalOffset < 0)
                {
                    CurrentVerticalOffset = 0;
                }
                
            }
           
         
            scrollviewer.ScrollToVerticalOffset(CurrentVerticalOffset);
        }
        #endregion
        private void Border_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // Mostly horizontal moves are ignored. The test |X| + 2|Y| > 4|Y| reduces to |X| >
            // 2|Y|: X 30 with Y 10 gives 50 > 40 and returns, while X 15 with Y 10 gives 35 and
            // goes on.
            if ((Math.Abs(e.CumulativeManipulation.Translation.X)) + (Math.Abs(e.CumulativeManipulation.Translation.Y))*2 > (System.Math.Abs(e.CumulativeManipulation.Translation.Y))*4)
            {
                return;
            }
            if (e.DeltaManipulation != null)
            {
                // A pinch while the title is fully shown starts an upward glide that hides it.
                // Every pinch ends the handler here, and the others are left unhandled.
                if (e.CumulativeManipulation.Scale.X != 0 || e.CumulativeManipulation.Scale.Y != 0)
                {
                    if (scrollviewer.VerticalOffset == 0)
                    {
                        MoveScroll(true);

                        e.Handled = true;

                    }
                    return;
                }
                // Steps that are purely horizontal or have no movement at all do not move the
                // title.
                if (e.DeltaManipulation.Translation.X != 0 &&
                    e.DeltaManipulation.Translation.Y == 0)
                {
                    return;
                }
                if (e.DeltaManipulation.Translation.X == 0 &&
                    e.DeltaManipulation.Translation.Y == 0)
                {
                    return;
                }
                // Dragging up moves the title out of view until it is within 2 pixels of hidden.
                // Dragging down brings it back only while the page itself reports offset "0", so
                // the page scrolls first and the title appears last.
                if (e.DeltaManipulation.Translation.Y < 0)
                {
                    if (scrollviewer.VerticalOffset < TitlePanel.ActualHeight - 2)
                    {
                        MoveTitle(e.DeltaManipulation.Translation.Y);
                        e.Handled = true;
                    }
                }
                else
                {
                    if (scrollviewer.VerticalOffset != 0 &&
                        GetOffset().Equals("0"))
                    {
                        MoveTitle(e.DeltaManipulation.Translation.Y);
                        e.Handled = true;
                    }
                }
            }
        }

        private void Border_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // After the gesture ends, the title is glided fully in or out in the drag's direction,
            // so it does not rest half shown. Pinches, moves wider than an eighth of the control's
            // width and mostly horizontal moves are left alone.
            if (e.TotalManipulation.Scale.X != 0 || e.TotalManipulation.Scale.Y != 0)
            {
                return;
            }
            if (Math.Abs(e.TotalManipulation.Translation.X) > ActualWidth/8)
            {
                return;
            }
            if ((Math.Abs(e.TotalManipulation.Translation.X)) + (Math.Abs(e.TotalManipulation.Translation.Y))*2 >(System.Math.Abs(e.TotalManipulation.Translation.Y))*4)
            {
                return;
            }
            if (e.TotalManipulation.Translation.Y < 0)
            {
                if (scrollviewer.VerticalOffset < TitlePanel.ActualHeight - 2)
                {
                    
                    MoveScroll(true);
                    e.Handled = true;

                }
            }
            // This is a separate test, not an else, so with a total Y of exactly 0 neither glide
            // starts.
            if (e.TotalManipulation.Translation.Y > 0)
            {
                if (scrollviewer.VerticalOffset != 0 &&
                    GetOffset().Equals("0"))
                {
                  
                    MoveScroll(false);
                    e.Handled = true;
                }
            }
           
        }



        private void Border_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            _isDoubleTapOccured = true;
        }

        private void WebBrowserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Gestures are hooked on the last Border in the browser's visual tree;
            // WebBrowserControl_Unloaded removes the same three handlers from it.
            _border = WebBrowserControl.Descendants<Border>().Last() as Border;
            if (_border == null)
            {
                return;
            }
            _border.ManipulationCompleted += Border_ManipulationCompleted;
            _border.ManipulationDelta += Border_ManipulationDelta;
            _border.DoubleTap += Border_DoubleTap;

            _gestureService = GestureService.GetGestureListener(_border);
           

        }
       

        private void WebBrowserControl_OnNavigating(object sender, NavigatingEventArgs e)
        {
          

            // Any target whose text contains "http", which includes https, is cancelled and opened
            // in the phone's web browser task, so the message view stays where it is.
            if (e.Uri.ToString().Contains("http"))
            {
                e.Cancel = true;
                var browserTask = new WebBrowserTask();
                browserTask.Uri = new Uri(e.Uri.ToString(), UriKind.Absolute);
                browserTask.Show();
             
            }
        }

        private void WebBrowserControl_Navigated(object sender, NavigationEventArgs e)
        {
            
            // Marks the next scroll report as the first one after this navigation. The body panel
            // is made visible only when the saved page text is longer than 100 characters.
            _isLoaded = false;
            string text=WebBrowserControl.SaveToString();
            if (!string.IsNullOrEmpty(text) && text.Length > 100)
            {
                BodyPanel.Visibility = Visibility.Visible;
            }
           
        }

    
        private void WebBrowserControl_ScriptNotify(object sender, NotifyEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Value)) return;
            // The 7-character mailto: prefix is removed and the rest is URL-decoded. The address
            // before '?' becomes To, and the query keys subject, body, to and cc fill a new draft;
            // a to key overrides that address. For example, mailto:x@y?subject=Hi gives To x@y and
            // Subject Hi.
            if (e.Value.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
            {
                var link = System.Net.HttpUtility.UrlDecode(e.Value.Substring(7));
                var vm = new MailViewModel(new Mail(), null, null, null) { MailHeader = new Mail() };
                if (link.Contains("?"))
                {
                    var to = link.Substring(0, link.IndexOf("?", StringComparison.Ordinal));
                    vm.MailHeader.To = to;
                    // If parsing fails, whatever was filled in so far is kept and the compose page
                    // still opens.
                    try
                    {

                        var parameters = link.ParseUriParams();

                        if (parameters.ContainsKey("subject"))
                        {
                            vm.MailHeader.Subject = parameters["subject"];
                        }

                        if (parameters.ContainsKey("body"))
                        {
                            vm.Mail.Let_Body = parameters["body"];
                        }

                        if (parameters.ContainsKey("to"))
                        {
                            vm.MailHeader.To = parameters["to"];
                        }
                        if (parameters.ContainsKey("cc"))
                        {
                            vm.MailHeader.CC = parameters["cc"];
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    vm.MailHeader.To = link;
                }
                PageNavigationHelper.ShowWriteMailPage(SendType.New, vm, PageNavigationHelper.NavigateMethod.Navigate);
            }
            else if (e.Value.Length > 4 && e.Value.Substring(0, 4) == "cmd:")
            {
                string[] pars = e.Value.Substring(4).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (pars.Length % 2 == 0)
                {
                    var acc = App.Locator.ApiHandlersFabric.AccountService.AccountInfo;
                    for (int i = 0; i < pars.Length / 2; i++)
                    {
                        var attachid = System.Net.HttpUtility.HtmlDecode(pars[i * 2]);
                        string _command = pars[i * 2 + 1];
                        // Attachment URLs are rewritten to host|id|mime|name. A command that does
                        // not match keeps its own text and is used only if that text already
                        // splits into exactly four parts.
                        var _regrx = new Regex(@"(http|https)://(?<host>[^//]*)/cgi-bin/readmsg\?id=(?<id>[0-9\;]+)&mode=attachment&bs=([^&]+)&bl=([^&]+)&ct=(?<mime>[^&]+)&cn=(?<name>[^""]*)");



                        _command = _regrx.Replace(_command, @"${host}|${id}|${mime}|${name}");


                        string[] parts = _command.Split('|');
                        if (parts.Length == 4)
                        {

                            var host = parts[0];
                            var messageId = parts[1];
                            var mime = System.Net.HttpUtility.UrlDecode(parts[2]);
                            var name = parts[3];


                            // The download runs asynchronously. On success, the bytes are
                            // base64-encoded and passed on the UI thread to the page's SetPicture
                            // function, together with the attachment id and the decoded MIME type.
                            App.Locator.ApiHandlersFabric.AttachGetter.DownloadAttachAsync(RequestContext.Internal, new Api.Parameters.AttachDownloadParameters()
                            {
                                AttachmentHost = host,
                                Tokens = acc.Tokens,
                                Attach = new Attach()
                                {
                                    PartID = messageId,
                                    FileName = name
                                },
                                Mode = Api.Parameters.DownloadAttachMode.Inletterimage
                            }, (data) =>
                                {

                                    if (data.Result == CallbackResults.Successful || data.Result == CallbackResults.Successful)
                                    {

                                        var base64data = Convert.ToBase64String(data.ResultObject);
                                        Dispatcher.BeginInvoke(() => 
                                            {
                                                try
                                                {
                                                    var browser = sender as WebBrowser;        
                                                    browser.InvokeScript("SetPicture", attachid, mime, base64data);
                                                }
                                                catch (Exception exception)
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
               // Other values containing "type" are read as a flat JSON object of strings and are
               // handled only if they carry a "type" key.
               Dictionary<string, string> messages = JsonConvert.DeserializeObject<Dictionary<string, string>>(e.Value);
               if(messages.ContainsKey("type"))
               {
                 
                   ParseJsonValue(messages);
               }
                
            }
        }


        private void WebBrowserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_border == null)
            {
                return;
            }
            _border.ManipulationCompleted -= Border_ManipulationCompleted;
            _border.ManipulationDelta -= Border_ManipulationDelta;
            _border.DoubleTap -= Border_DoubleTap;
        }


        /// <summary>
        /// Returns the page script's Y offset as text, which the gesture handlers compare with "0".
        /// A script failure returns empty text, which counts as not at the top.
        /// </summary>
        private string GetOffset()
        {
            try
            {
                var offset = WebBrowserControl.InvokeScript("GetYOffset");
                return offset.ToString();
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }

        private void ParseJsonValue(Dictionary<string, string> messages)
        {
            var provider = System.Globalization.CultureInfo.InvariantCulture;
     

            var type = messages["type"];
            // Only reports of type "scroll" are handled; other types do nothing.
            if(type=="scroll")
            {
                if (OnBodyLoaded != null&&!_isLoaded)
                {
                    OnBodyLoaded();
                }
                if(messages.ContainsKey("scrollTop"))
                {
                    // Values are parsed with the invariant culture. A failed parse leaves 0 in the
                    // field, as TryParse always sets its out value.
                    Double.TryParse(messages["scrollTop"],System.Globalization.NumberStyles.AllowLeadingWhite|System.Globalization.NumberStyles.AllowTrailingWhite|System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowTrailingSign|System.Globalization.NumberStyles.AllowDecimalPoint|System.Globalization.NumberStyles.AllowThousands|System.Globalization.NumberStyles.AllowCurrencySymbol,provider,out _scrollTop);

                    // After a double tap, a page that has scrolled down while the title is still
                    // partly shown hides the title with an upward glide.
                    if (_isDoubleTapOccured && _scrollTop > 0 &&  scrollviewer.VerticalOffset<TitlePanel.ActualHeight-2)
                    {
                        _isDoubleTapOccured = false;
                        MoveScroll(true);
                    }
                }
                if (messages.ContainsKey("zoom"))
                {
                    Double.TryParse(messages["zoom"], System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowCurrencySymbol, provider, out _zoom);
                    // Only the first report after a navigation sets the start zoom and the start
                    // width.
                    if (!_isLoaded)
                    {
                        _startzoom = _zoom;
                    }
                        
                    
                }
                if (messages.ContainsKey("width"))
                {
                    Double.TryParse(messages["width"], System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowCurrencySymbol, provider, out _width);
                    if (!_isLoaded)
                    {
                        _startwidth = _width;
                    }
                }
                // Until the next navigation, later reports no longer raise OnBodyLoaded or change
                // the start values.
                _isLoaded = true;
            }
           
        }

        /// <summary>
        /// A finger step of y moves the offset by −y, clamped to [0, panel height]. From offset 50
        /// with a panel of 120, a step of −30 gives 80, a step of 60 gives 0, and a step of −100
        /// gives 120.
        /// </summary>
        private void MoveTitle(double y)
        {
            double current = scrollviewer.VerticalOffset;
            current -= y;
            if (current <= TitlePanel.ActualHeight)
            {
                if (current < 0)
                {
                    scrollviewer.ScrollToVerticalOffset(0);
                }
                else
                {
                    scrollviewer.ScrollToVerticalOffset(current);
                }
            }
            else
            {
                scrollviewer.ScrollToVerticalOffset(TitlePanel.ActualHeight);
            }
        }

        /// <summary>
        /// Brings the title back into view at once, without the glide.
        /// </summary>
        public void ScrollTop()
        {
            scrollviewer.ScrollToVerticalOffset(0);
        }
    }
}
