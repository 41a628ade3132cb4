/*
 * Opens the app's pages by building relative page URIs and handing them to one private routine
 * that runs the navigation on the UI dispatcher. Values a page needs go either into the URI query
 * string or into App.Locator.ObjectLocator before the navigation starts. Each request uses one of
 * three modes: a plain navigation, a return to a page already on the back stack, or a navigation
 * that then empties the back stack. The last two finish in one-shot Navigated handlers on the root
 * frame. The back mode shares a static counter with its handler, which takes one extra back step
 * per completed navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Telderia.Model;
using Telderia.UI.Model;
using Telderia.UI.ViewModel;

namespace Telderia.UI.Services
{
    internal class PageNavigationHelper
    {
        /// <summary>
        /// Chooses the settings page that ShowPreferencePage opens; each value maps to its own page
        /// URI.
        /// </summary>
        public enum NavigationPreferencePage
        {
            Account,
            Accounts,
            Main,
            Sign,
            Notification,
            Appearance,
            About
        }

        /// <summary>
        /// Tells ProcessNavigate how to reach the page. Navigate pushes it. BackOrNavigate steps
        /// back to an earlier entry with the same page name if the back stack has one, and
        /// otherwise navigates. NavigateAndClear navigates and then removes every back stack entry.
        /// </summary>
        public enum NavigateMethod
        {
            Navigate,
            BackOrNavigate,
            NavigateAndClear
        }

        /// <summary>
        /// Counts the GoBack calls frame_Navigated_Back still owes after the first one;
        /// ProcessNavigate sets it for BackOrNavigate, and it drops by one per Navigated event.
        /// </summary>
        private static int _navigateBackCount;

        public static void ShowSelectServicePage()
        {
            var uri = new Uri("/View/Pages/SelectServicePage.xaml", UriKind.Relative);
            ProcessNavigate(uri, NavigateMethod.Navigate);
        }

        public static void ShowLoginPage(AccountProviderType accountProviderType, string email = "", NavigateMethod method = NavigateMethod.Navigate)
        {
            // The provider type is written by its enum name; with the default email the parameter
            // is left empty.
            var uri = new Uri(string.Format("/View/Pages/LoginPage.xaml?serviceName={0}&email={1}", accountProviderType, email), UriKind.Relative);
            ProcessNavigate(uri, method);
        }

        /// <summary>
        /// With the defaults the back stack is cleared after navigating, so the main page is left
        /// alone in the journal.
        /// </summary>
        public static void ShowMainListPage(bool refresh = true, NavigateMethod method = NavigateMethod.NavigateAndClear, bool isloadingcontent = false)
        {
            // The view model is set before navigating. Example: isloadingcontent true gives
            // IsLoadingContent Visible and IsTileCounterUpdated false; false gives Collapsed and
            // true.
            App.Locator.MainPageViewModel.IsLoadingContent = isloadingcontent ? Visibility.Visible : Visibility.Collapsed;
            App.Locator.MainPageViewModel.RefreshOnLoad = refresh;
            App.Locator.MainPageViewModel.IsTileCounterUpdated = !isloadingcontent;
            var uri = new Uri("/View/Pages/MainPage.xaml", UriKind.Relative);
            ProcessNavigate(uri, method);
        }

        public static void ShowSignUpPage()
        {
            var uri = new Uri("/View/Pages/SignUpPage.xaml", UriKind.Relative);
            ProcessNavigate(uri, NavigateMethod.Navigate);
        }

        public static void ShowReadMailPage(List<Mail> mails, Mail mail, Folder folder, string account)
        {
            // The header list, folder and selected id go to the object locator rather than the
            // query string. The other overload puts only the display fields into the URI:
            // DisplayToFromFull as from, the account as to, and the folder's id as folder.
            App.Locator.ObjectLocator.Put(new ToReadMailHeaderInfoKeeper()
                                              {
                                                  Mails = mails,
                                                  SelectedFolder = folder,
                                                  SelectedMailId = mail.Id
                                              });
            ShowReadMailPage(mail.DisplayToFromFull, account, mail.Subject, folder.Id, mail.Id);
        }

        public static void ShowReadMailPage(string from, string to, string subject, string folder, string id)
        {
            // The subject is cut to its first 40 characters to keep the URI short; a null subject
            // would throw here. Sender and subject are escaped, as the page reads them back unescaped.
            var uri = new Uri(
                string.Format("/View/Pages/ReadMailPage.xaml?from={0}&to={1}&subject={2}&folder={3}&id={4}", Uri.EscapeDataString(from ?? string.Empty), to,
                              Uri.EscapeDataString(subject.Length > 40 ? subject.Substring(0, 40) : subject), folder, id), UriKind.Relative);

            ProcessNavigate(uri, NavigateMethod.Navigate);
        }

        public static void ShowWriteMailPage(SendType action, MailViewModel actedMail = null, NavigateMethod method = NavigateMethod.Navigate)
        {
            // The keeper and the Action parameter are used for every action except New, and for
            // New only when a mail is given; that branch ignores the method argument and always
            // uses a plain Navigate. Example: SendType.New with no mail opens the bare page with
            // the caller's method.
            if (action != SendType.New || actedMail != null)
            {
                App.Locator.ObjectLocator.Put(new ToSendMailInfoKeeper
                {
                    Action = action,
                    ActedMail = actedMail
                });
                var uri = new Uri(string.Format("/View/Pages/WriteMailPage.xaml?Action={0}", Uri.EscapeUriString(action.ToString())), UriKind.Relative);
                ProcessNavigate(uri, NavigateMethod.Navigate);
            }
            else
            {
                var uri = new Uri("/View/Pages/WriteMailPage.xaml", UriKind.Relative);
                ProcessNavigate(uri, method);
            }
        }

        public static void ShowImageBrowserPage(IEnumerable<AttachViewModel> list, AttachViewModel selected)
        {
            // ToList copies the sequence at this moment, so later changes to the source don't
            // reach the browser; a null list is stored as null.
            App.Locator.ObjectLocator.Put(list != null ? list.ToList() : null);
            App.Locator.ObjectLocator.Put(selected);
            var uri = new Uri("/View/Pages/ImageBrowserPage.xaml", UriKind.Relative);
            ProcessNavigate(uri, NavigateMethod.Navigate);
        }

        public static void ShowProfilePage(string email)
        {
            // Without an email the call does nothing.
            if (string.IsNullOrEmpty(email))
                return;
            App.Locator.ObjectLocator.Put(new Contact { Email = email });
            var uri = new Uri("/View/Pages/ProfilePage.xaml", UriKind.Relative);
            ProcessNavigate(uri, NavigateMethod.Navigate);
        }

        public static void ShowContactsPage()
        {
            var uri = new Uri("/View/Pages/ContactsPage.xaml", UriKind.Relative);
            ProcessNavigate(uri, NavigateMethod.Navigate);
        }

        public static void ShowPreferencePage(NavigationPreferencePage page)
        {
            // A value not listed here falls through with no navigation; every listed page opens
            // with a plain Navigate.
            switch (page)
            {
                case NavigationPreferencePage.Account:
                    var accPreferences = new Uri("/View/Preference/AccountPreferencePage.xaml",
                                                 UriKind.Relative);
                    ProcessNavigate(accPreferences, NavigateMethod.Navigate);
                    break;
                case NavigationPreferencePage.Accounts:
                    var accountsPreferences = new Uri("/View/Preference/AccountsPreferencePage.xaml",
                                                      UriKind.Relative);
                    ProcessNavigate(accountsPreferences, NavigateMethod.Navigate);
                    break;
                case NavigationPreferencePage.Main:
                    var mainPreferences = new Uri("/View/Preference/PreferencePage.xaml",
                                                  UriKind.Relative);
                    ProcessNavigate(mainPreferences, NavigateMethod.Navigate);
                    break;
                case NavigationPreferencePage.Sign:
                    var signPreferences = new Uri("/View/Preference/SignPreferencePage.xaml",
                                                  UriKind.Relative);
                    ProcessNavigate(signPreferences, NavigateMethod.Navigate);
                    break;
                case NavigationPreferencePage.Notification:
                    var notificationPreferences = new Uri("/View/Preference/NotificationPage.xaml",
                                                    UriKind.Relative);
                    ProcessNavigate(notificationPreferences, NavigateMethod.Navigate);
                    break;
                case NavigationPreferencePage.Appearance:
                    var appearancePreferences = new Uri("/View/Preference/AppearancePage.xaml",
                                                        UriKind.Relative);
                    ProcessNavigate(appearancePreferences, NavigateMethod.Navigate);
                    break;
                case NavigationPreferencePage.About:
                    var aboutPreferences = new Uri("/View/Preference/AboutPage.xaml",
                                                   UriKind.Relative);
                    ProcessNavigate(aboutPreferences, NavigateMethod.Navigate);
                    break;
            }
        }

        public static void GoBack(Action action = null)
        {
            // Always queued on the dispatcher, even when called on the UI thread, so the step runs
            // after the current handler returns.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var rootFrame = Application.Current.RootVisual as TransitionFrame;
                if (rootFrame == null) return;
                // The action is a fallback that runs only when the frame has nothing to go back
                // to; if the action is null, nothing happens then.
                if (rootFrame.CanGoBack)
                {
                    rootFrame.GoBack();
                }
                else if (!rootFrame.CanGoBack && action != null)
                {
                    action();
                }
            });
        }

        /// <summary>
        /// Every public Show method ends here.
        /// </summary>
        private static void ProcessNavigate(Uri page, NavigateMethod method = NavigateMethod.Navigate)
        {
            // The whole step is wrapped so it runs on the UI thread: directly if the caller is
            // already there, otherwise queued on the dispatcher.
            Action action = () =>
                            {
                                var rootFrame = Application.Current.RootVisual as TransitionFrame;
                                if (rootFrame == null) return;
                                // The clearing handler is attached before the navigation starts,
                                // so it sees this navigation's Navigated event. By then the page
                                // just left is on the back stack too and is removed along with the
                                // rest.
                                if (method == NavigateMethod.NavigateAndClear)
                                    rootFrame.Navigated += frame_Navigated_Clear;

                                // Pages are matched by file name only, so a back stack entry with
                                // different query values still counts as the same page; the first
                                // match in BackStack order is used.
                                string basepage = GetPageName(page);
                                var entry = rootFrame.BackStack.FirstOrDefault(backEntry => GetPageName(backEntry.Source).Equals(basepage));
                                if (method == NavigateMethod.BackOrNavigate && entry != null)
                                {
                                    // Example: if the match is at position 2 of BackStack, the
                                    // count is 2. The GoBack below plus two more from
                                    // frame_Navigated_Back make three steps, and the third
                                    // Navigated event detaches the handler. At position 0 one
                                    // GoBack is enough and no handler is attached.
                                    _navigateBackCount =
                                        rootFrame.BackStack.ToList().IndexOf(entry);
                                    if (_navigateBackCount > 0)
                                        rootFrame.Navigated += frame_Navigated_Back;
                                    rootFrame.GoBack();
                                }
                                else
                                {
                                    rootFrame.Navigate(page);
                                }
                            };
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Runs after each Navigated event during a BackOrNavigate. While steps are owed it takes
        /// one more back step, and on the event after the last step it detaches itself.
        /// </summary>
        private static void frame_Navigated_Back(object sender, NavigationEventArgs e)
        {
            var rootFrame = Application.Current.RootVisual as TransitionFrame;
            if (rootFrame == null) return;
            if (_navigateBackCount > 0)
            {
                _navigateBackCount -= 1;
                rootFrame.GoBack();
            }
            else
            {
                rootFrame.Navigated -= frame_Navigated_Back;
            }
        }

        private static void frame_Navigated_Clear(object sender, NavigationEventArgs e)
        {
            var rootFrame = Application.Current.RootVisual as TransitionFrame;
            if (rootFrame == null) return;
            // Empties the journal one entry at a time, then detaches so that later navigations
            // keep their back stack.
            while (rootFrame.BackStack.Any())
                rootFrame.RemoveBackEntry();
            rootFrame.Navigated -= frame_Navigated_Clear;
        }

        private static string GetPageName(Uri source)
        {
            // Example: "/View/Pages/LoginPage.xaml?serviceName=X" gives "LoginPage.xaml"; the
            // query and the folder path are dropped.
            return source.OriginalString.Split('?')[0].Split('/').LastOrDefault();
        }
    }
}
