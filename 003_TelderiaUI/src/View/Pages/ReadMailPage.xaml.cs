/*
 * Reading page for one mail, which keeps the view model's mail list in step with how the page was
 * opened: from a push notification, with no list yet, or by id from the main page list. When no
 * matching item exists, a Mail header is built from query string values. Orientation changes
 * select one of five visual states, remembering the last landscape side. Leaving, or pressing
 * back, unsubscribes from mail list updates unless the mail came from a push. Back is redirected
 * to the main list unless the previous page is the main page. An injected script reports browser
 * scrolling through ScriptNotify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Telderia.UI.ViewModel.Page;
using Microsoft.Phone.Shell;
using Telderia.UI.MessageBoxes;
using Telderia.UI.Model;
using Telderia.UI.Services;
using Telderia.Model;
using Telderia.UI.ViewModel;
using Toolkit.Extensions;
using Toolkit.UI;
using FlurryWP8SDK;

namespace Telderia.UI.View.Pages
{
    public partial class ReadMailPage : PhoneApplicationPage
    {
        /// <summary>
        /// This is set only for the two landscape orientations, so the portrait states depend on
        /// the side the device last turned from.
        /// </summary>
        private PageOrientation _lastOrientation;
        private bool fullscreen = false;
        /// <summary>
        /// This is assigned when the browser raises Navigated; scroll notifications, which call
        /// GetVScrollPos, start only after that script injection.
        /// </summary>
        private WebBrowser WebBrowserControl;

        public ReadMailPage()
        {
            InitializeComponent();
            Loaded += ReadMailPage_Loaded;
            OrientationChanged += ReadMailPage_OrientationChanged;
        }

        void ReadMailPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            switch (e.Orientation)
            {
                case PageOrientation.LandscapeLeft:
                    _lastOrientation = e.Orientation;
                    VisualStateManager.GoToState(this, "HorizontalLeft", true);
                    break;
                case PageOrientation.LandscapeRight:
                    _lastOrientation = e.Orientation;
                    VisualStateManager.GoToState(this, "HorizontalRight", true);
                    break;
                default:
                    // Example: LandscapeLeft selects HorizontalLeft, and a following portrait
                    // change selects VerticalFromLeft. "Vertical" is used only before any
                    // landscape turn, since the field is never reset.
                    switch (_lastOrientation)
                    {
                        case PageOrientation.LandscapeLeft:
                            VisualStateManager.GoToState(this, "VerticalFromLeft", true);
                            break;
                        case PageOrientation.LandscapeRight:
                            VisualStateManager.GoToState(this, "VerticalFromRight", true);
                            break;
                        default:
                            VisualStateManager.GoToState(this, "Vertical", true);
                            break;
                    }
                    break;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            var vm = DataContext as ReadMailPageViewModel;
            if (vm == null)
            { return; }
            SystemTray.IsVisible = true;
            // This subscribes on every arrival; OnNavigatedFrom and OnBackKeyPress undo it unless
            // the page was opened from a push.
            vm.SignToMailListUpdate();
            vm.GetParameters();

            if (NavigationContext.QueryString.ContainsKey("fromPush"))
            {
                App.InitFlury();
                FlurryWP8SDK.Api.LogEvent("OpenByPush");

                if (NavigationContext.QueryString.ContainsKey("to"))
                {
                    // The account whose Account equals the "to" value becomes current; with no
                    // match, AccountInfo is set to null.
                    App.Locator.ApiHandlersFabric.AccountService.AccountInfo =
                        App.Locator.ApiHandlersFabric.AccountService.Accounts.FirstOrDefault(x =>
                            x.Account.Equals(NavigationContext.QueryString["to"]));
                }

                var mail = CreateMailHeaderFromQueryString(NavigationContext.QueryString);
                vm.IsFromPush = true;
                vm.NavigatedTo(mail);
                return;
            }

            // With no list there is nothing to select from, so a header built only from the query
            // string is shown.
            if (vm.Mails == null)
            {
                var mail = CreateMailHeaderFromQueryString(NavigationContext.QueryString);
                vm.NavigatedTo(mail);
                return;
            }
            // Without an id the current selection stays as it is.
            if (!NavigationContext.QueryString.ContainsKey("id"))
            {
                return;
            }

            var selectedItem = vm.Mails.FirstOrDefault(x => x.Mail.Id == NavigationContext.QueryString["id"]);
            if (selectedItem == null)
            {
                // A mail missing from this page's list may still be in the main page list, which
                // is searched with the same id.
                var mainPageMail =
                    App.Locator.MainPageViewModel.Mails.FirstOrDefault(x => x.Id == NavigationContext.QueryString["id"]);
                if (mainPageMail != null)
                {
                    selectedItem = new MailViewModel(new Mail { Id = mainPageMail.Id, FolderId = mainPageMail.FolderId },
                        App.Locator.ApiHandlersFabric,
                        App.Locator.MainPageViewModel,
                        App.Locator.ObjectLocator)
                    {
                        MailHeader = mainPageMail
                    };
                }
                if (selectedItem != null)
                {

                    // This runs only when the id was found in the main list. Example: id "42"
                    // present there but not here replaces vm.Mails with one new MailViewModel
                    // wrapper per main-page mail.
                    vm.Mails = App.Locator.MainPageViewModel.Mails.Select(x =>
                            new MailViewModel(new Mail { Id = x.Id, FolderId = x.FolderId },
                                App.Locator.ApiHandlersFabric,
                                App.Locator.MainPageViewModel,
                                App.Locator.ObjectLocator)
                            {
                                MailHeader = x
                            }).ToList();
                }
            }

            // An id matching the current selection changes nothing; when no item matches anywhere,
            // a query-built header is shown and Load is called.
            if (vm.SelectedItem != selectedItem)
            {
                if (selectedItem != null)
                {
                    vm.SelectedItem = selectedItem;
                }
                else
                {
                    var mail = CreateMailHeaderFromQueryString(NavigationContext.QueryString);
                    vm.NavigatedTo(mail);
                    vm.Load();
                }
            }
        }

        /// <summary>
        /// Keys id, subject, from and to map to fields, and each missing key gives string.Empty. A
        /// missing folder key gives a null FolderId. CC is always empty and Unread is 1.
        /// </summary>
        public static Mail CreateMailFromQueryString(IDictionary<string, string> queryString)
        {
            return new Mail
                       {
                           Id = queryString.ContainsKey("id") ? queryString["id"] : string.Empty,
                           Subject = queryString.ContainsKey("subject") ? queryString["subject"] : string.Empty,
                           To_From = queryString.ContainsKey("from")
                                         ? queryString["from"].ExtractNick(true)
                                         : string.Empty,
                           From = queryString.ContainsKey("from") ? queryString["from"] : string.Empty,
                           FromFull = queryString.ContainsKey("from") ? queryString["from"] : string.Empty,
                           To = queryString.ContainsKey("to") ? queryString["to"] : string.Empty,
                           CC = string.Empty,
                           Unread = 1,
                           FolderId = queryString.ContainsKey("folder") ? queryString["folder"] : null
                       };
        }

        /// <summary>
        /// Example: {"id":"7","from":"x"} gives Id "7", Subject "", From and FromFull "x", To_From
        /// from "x".ExtractNick(true), To "" and FolderId null.
        /// </summary>
        public static Mail CreateMailHeaderFromQueryString(IDictionary<string, string> queryString)
        {
            return new Mail
                       {
                           Id = queryString.ContainsKey("id") ? queryString["id"] : string.Empty,
                           Subject = queryString.ContainsKey("subject") ? queryString["subject"] : string.Empty,
                           To_From = queryString.ContainsKey("from")
                                         ? queryString["from"].ExtractNick(true)
                                         : string.Empty,
                           From = queryString.ContainsKey("from") ? queryString["from"] : string.Empty,
                           FromFull = queryString.ContainsKey("from") ? queryString["from"] : string.Empty,
                           To = queryString.ContainsKey("to") ? queryString["to"] : string.Empty,
                           CC = string.Empty,
                           Unread = 1,
                           FolderId = queryString.ContainsKey("folder") ? queryString["folder"] : null
                       };
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // A mail opened from a push stays subscribed to mail list updates after the page is
            // left.
            if (!(DataContext as ReadMailPageViewModel).IsFromPush)
            {
                (DataContext as ReadMailPageViewModel).UnsignFromMailListUpdate();
            }
        }

        void ReadMailPage_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ReadMailPageViewModel).Load();
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // For a push-opened mail none of this runs, and the default back navigation applies.
            if (!(DataContext as ReadMailPageViewModel).IsFromPush)
            {
                (DataContext as ReadMailPageViewModel).UnsignFromMailListUpdate();

                // With no page to go back to, back is cancelled and the main list shown. The
                // exception is when one of the three message boxes is open: then the press is left
                // uncancelled.
                if (!NavigationService.CanGoBack)
                {
                    if (MessageBoxService<ReplyMessageBox, ReplyMessageBoxResult>.IsOpened ||
                        MessageBoxService<LoginToFolderMessageBox, LoginMessageBoxResult>.IsOpened ||
                        MessageBoxService<FoldersMessageBox, Folder>.IsOpened)
                        return;
                    e.Cancel = true;
                    PageNavigationHelper.ShowMainListPage();
                    return;
                }

                // Going back to the main page is allowed as it is, after that page is asked to
                // refresh its mail list.
                if (
                    NavigationService.BackStack.FirstOrDefault().Source.ToString().Contains(
                        "MainPage"))
                {
                    App.Locator.MainPageViewModel.UpdateMailList(null);
                    return;
                }

                // Any other previous page is dropped from history and replaced by the main list.
                while (NavigationService.CanGoBack)
                    NavigationService.RemoveBackEntry();
                e.Cancel = true;
                PageNavigationHelper.ShowMainListPage();
            }
        }

        private void ListBox_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
        }

        private void WebBrowserControl_Navigated(object sender, NavigationEventArgs e)
        {
            WebBrowserControl = sender as WebBrowser;
            // The injected handler calls window.external.notify with "scroll" on every window
            // scroll, which arrives as ScriptNotify.
            WebBrowserControl.InvokeScript("eval", @"
			function OnScroll()
			{
				window.external.notify(""scroll"");
			}

			window.onscroll = OnScroll;
			");

        }

        private int GetVScrollPos()
        {
            int pos;
            // scrollTop comes back as a string; a value that does not parse as an int counts as 0.
            return int.TryParse(WebBrowserControl.InvokeScript("eval", "document.documentElement.scrollTop.toString();") as string, out pos) ? pos : 0;
        }

        private void WebBrowserControl_ScriptNotify(object sender, NotifyEventArgs e)
        {
            if (e.Value == "scroll")
            {
                // At the top while fullscreen, Show is called; any scroll while not fullscreen
                // calls Hide; scrolling below the top while fullscreen does nothing.
                if (GetVScrollPos() == 0 && fullscreen)
                    Show();
                else if (!fullscreen)
                    Hide();
            }
        }

        private void Show()
        {
        }

        private void Hide()
        {
        }
    }
}
