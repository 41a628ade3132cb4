/*
 * Each test starts an AppSession for its own account against the shared StandIn and moves through
 * the app by running view-model commands and app-bar taps on the UI thread through PhoneHost. It
 * waits with PumpUntil for asynchronous work before asserting on the current page, view-model
 * state, the message boxes and launchers PhoneHost records, or server state read through _s.State.
 * Settings and AccountSettings return the one PreferenceViewModel that serves every preference
 * page, so later steps keep using that instance. Static process state, such as the network type,
 * the analytics and crash call logs and isolated storage, is reset or checked explicitly because
 * it outlives a single test.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using HockeyApp;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;
using Telderia.Model;
using Telderia.UI;
using Telderia.UI.Localization;
using Telderia.UI.Services;
using Telderia.UI.View.Controls;
using Telderia.UI.View.Pages;
using Telderia.UI.View.Preference;
using Telderia.UI.ViewModel.Page;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>
    /// The settings pages, several accounts, logging out, the rate-me prompt, the offline phone and
    /// analytics, driven through the app's pages on the phone stand-in against the mail stand-in.
    /// The settings pages' buttons are bound to PreferenceViewModel commands, run here as a tap would.
    /// </summary>
    [Collection("stand-in")]
    public class SettingsJobsTests
    {
        private readonly StandIn _s;

        public SettingsJobsTests(StandIn standIn)
        {
            _s = standIn;
        }

        /// <summary>
        /// View-model properties are read through PhoneHost.Run, which runs the read on the phone's
        /// UI thread and hands back its value instead of reading from the test thread.
        /// </summary>
        private static T Ui<T>(Func<T> read) => PhoneHost.Run(read);

        /// <summary>The main page's menu "settings", then the page's view model.</summary>
        private static PreferenceViewModel Settings(AppSession app)
        {
            // The conditions short-circuit, so the menu is tapped only once the main page is shown
            // and no longer busy. Pumping stops as soon as TapAppBar reports success, so the tap
            // goes through once.
            Assert.True(app.PumpUntil(() => app.Page is MainPage && !App.Locator.MainPageViewModel.InProgress && PhoneHost.TapAppBar("settings")));
            Assert.True(app.PumpUntil(() => app.Page is PreferencePage));
            // The same view model is used for the accounts, account, signature, notification and
            // appearance pages that the callers open next.
            return app.ViewModel<PreferenceViewModel>();
        }

        /// <summary>Settings, the account list, then that account's page.</summary>
        private static PreferenceViewModel AccountSettings(AppSession app, string email)
        {
            var prefs = Settings(app);
            // Commands are executed inside PhoneHost.Run, as a tap would run them on the UI
            // thread.
            PhoneHost.Run(() => prefs.GoToAccounts.Execute(null));
            Assert.True(app.PumpUntil(() => app.Page is AccountsPreferencePage));
            PhoneHost.Run(() => Pick((AccountsPreferencePage)app.Page, prefs, email));
            Assert.True(app.PumpUntil(() => app.Page is AccountPreferencePage));
            return prefs;
        }

        /// <summary>
        /// Taps the account in the page's list; the test does the list's bindings (ItemsSource, the
        /// two-way SelectedItem), the list's SelectionChanged trigger runs GoToAccount.
        /// </summary>
        private static void Pick(AccountsPreferencePage page, PreferenceViewModel prefs, string email)
        {
            // The list has to hold the accounts before one of them can be selected.
            page.AccountsList.ItemsSource = prefs.Accounts;
            // The view model's selection is set first because no binding copies SelectedItem back
            // in this host, and GoToAccount runs from the list's SelectionChanged on the next
            // line.
            prefs.SelectedAccount = prefs.Accounts.Single(a => a.Account == email);
            page.AccountsList.SelectedItem = prefs.SelectedAccount;
        }

        [Fact]
        public void SettingsListTheAccountsAndShowAnAccountsOwnSettings()
        {
            const string email = "ui-acct-prefs@alpha.example";
            // The session signs in the given account and is disposed at the end of the block.
            using (var app = AppSession.Start(_s, email))
            {
                var prefs = AccountSettings(app, email);
                Assert.Equal(email, Ui(() => prefs.Account));
                Assert.Equal(new[] { email }, Ui(() => prefs.Accounts.Select(a => a.Account).ToArray()));
                // The start-up defaults are notifications on, not all day, and a period starting
                // at 9:00.
                Assert.True(Ui(() => prefs.IsNotificationEnabled && !prefs.IsNotificationAllday));
                Assert.Equal(new TimeSpan(9, 0, 0), Ui(() => prefs.NotificationFrom.TimeOfDay));
                // An account with no signature of its own shows the localized default text.
                Assert.Equal(Strings.MailSign, Ui(() => prefs.SignBody));
            }
        }

        [Fact]
        public void ASavedSignatureEndsNewMailAndTheDefaultOneIsKeptAsNone()
        {
            const string email = "ui-acct-sign@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var prefs = AccountSettings(app, email);
                PhoneHost.Run(() => prefs.GoToSign.Execute(null));
                Assert.True(app.PumpUntil(() => app.Page is SignPreferencePage));
                PhoneHost.Run(() =>
                {
                    prefs.SignBody = "Sent by Sign";
                    // SaveSign alone doesn't reach storage; the AccountService preference only
                    // holds the text after SavePreference.
                    prefs.SaveSign.Execute(null);
                    prefs.SavePreference.Execute(null);
                });
                Assert.Equal("Sent by Sign", App.Locator.ApiHandlersFabric.AccountService.GetPreferences(email).SignBody);

                PhoneHost.Run(() => App.Locator.MainPageViewModel.WriteMail.Execute(null));
                Assert.True(app.PumpUntil(() => app.Page is WriteMailPage));
                // A new mail body starts with two carriage returns, then the signature and another
                // carriage return.
                Assert.StartsWith("\r\rSent by Sign\r", app.ViewModel<WriteMailPageViewModel>().Body);

                // The default text is kept as no signature of its own, so it follows the language.
                PhoneHost.Run(() =>
                {
                    prefs.SignBody = Strings.MailSign;
                    prefs.SavePreference.Execute(null);
                });
                // Saving the default text stores null, so the account keeps no signature of its
                // own.
                Assert.Null(App.Locator.ApiHandlersFabric.AccountService.GetPreferences(email).SignBody);
            }
        }

        [Fact]
        public void NotificationHoursAndPrivateTextGoToThePushServiceAndAnEmptyPeriodIsRefused()
        {
            const string email = "ui-acct-notify@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var prefs = AccountSettings(app, email);
                PhoneHost.Run(() => prefs.GoToNotification.Execute(null));
                Assert.True(app.PumpUntil(() => app.Page is NotificationPage));
                PhoneHost.Run(() =>
                {
                    // From and Till share the time 8:00 but fall on different dates; only the time
                    // of day counts, so the period is empty and the save is refused.
                    prefs.NotificationFrom = new DateTime(2000, 1, 1, 8, 0, 0);
                    prefs.NotificationTill = new DateTime(2001, 5, 5, 8, 0, 0);
                    prefs.SaveNotifications.Execute(null);
                });
                Assert.Equal(Strings.Notification_Error_EmptyPeriod, PhoneHost.MessageBoxes.Single().Text);

                PhoneHost.Run(() =>
                {
                    // Till 20:30 with From 8:00 gives a non-empty period, which the server later
                    // holds as "08:00-20:30".
                    prefs.NotificationTill = new DateTime(2000, 1, 1, 20, 30, 0);
                    prefs.IsDepersonalizeNotification = true;
                    prefs.SaveNotifications.Execute(null);
                    prefs.SavePreference.Execute(null);
                });
                // The second save adds no message box, so it was accepted.
                Assert.Single(PhoneHost.MessageBoxes);
                // What the start-up subscribed (the defaults) is replaced by the new choice.
                string Hours() => _s.State(s => (string)s.PushSubscriptions.SingleOrDefault(p => p.Account == email)?.Settings["capabilities"]["can_mail"]["PushDeliveryTimeRange"]);
                // The subscription is sent asynchronously, so the test pumps until the new range
                // replaces the default one.
                Assert.True(app.PumpUntil(() => Hours() == "08:00-20:30"));
                var settings = _s.State(s => s.PushSubscriptions.Single(p => p.Account == email).Settings);
                // With IsDepersonalizeNotification set, the push text for new mail is the private
                // string and not the message details.
                Assert.Equal(Strings.PushNotification_Private, (string)settings["NewMessageText"]);
            }
        }

        [Fact]
        public void AppearanceStartsFromTheStoredChoiceChangesTheListLayoutAndTheTile()
        {
            using (var app = AppSession.Start(_s, "ui-acct-look@alpha.example"))
            {
                var prefs = Settings(app);
                PhoneHost.Run(() => prefs.GoToAppearance.Execute(null));
                Assert.True(app.PumpUntil(() => app.Page is AppearancePage));
                // The stored defaults are avatars and snippets shown and a transparent tile.
                Assert.True(Ui(() => prefs.ShowAvatars && prefs.ShowSnippets && prefs.IsTileTransparent));
                PhoneHost.Run(() =>
                {
                    prefs.ShowSnippets = false;
                    prefs.SaveAppearance.Execute(null);
                    prefs.IsTileTransparent = false;
                    // With transparency turned off, ChangeTileColor gives the tile the opaque
                    // colour checked below, ARGB 255, 0, 90, 160.
                    prefs.ChangeTileColor.Execute(null);
                });
                // Hiding snippets switches the main list to the NoSnippet layout straight away.
                Assert.Equal(Telderia.UI.Services.MailView.NoSnippet, Ui(() => App.Locator.MainPageViewModel.MailView));
                Assert.Equal(Color.FromArgb(255, 0, 90, 160), AccountJobsTests.Tile.BackgroundColor);

                // The counter changes, the colour stays.
                PhoneHost.PressBack();
                PhoneHost.PressBack();
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                AccountJobsTests.SaveNotifications(app, "ui-acct-look@alpha.example", false);
                // Switching notifications off sets the tile counter to 0, but the background
                // colour chosen above is kept.
                Assert.True(app.PumpUntil(() => AccountJobsTests.Tile.Count == 0));
                Assert.Equal(Color.FromArgb(255, 0, 90, 160), AccountJobsTests.Tile.BackgroundColor);

                // Opened again after a restart, the page shows what was chosen.
                app.Restart();
                // A restart creates a new view model, so it is fetched again through the settings
                // menu.
                prefs = Settings(app);
                PhoneHost.Run(() => prefs.GoToAppearance.Execute(null));
                Assert.True(Ui(() => prefs.ShowAvatars && !prefs.ShowSnippets && !prefs.IsTileTransparent));
            }
        }

        [Fact]
        public void AboutIsReachedFromSettings()
        {
            using (var app = AppSession.Start(_s, "ui-acct-about@alpha.example"))
            {
                var prefs = Settings(app);
                PhoneHost.Run(() => prefs.GoToAbout.Execute(null));
                Assert.True(app.PumpUntil(() => app.Page is AboutPage));
                // PressBack returns true when the back press is handled, in this case a move from
                // About back to settings.
                Assert.True(PhoneHost.PressBack());
                Assert.True(app.PumpUntil(() => app.Page is PreferencePage));
            }
        }

        [Fact]
        public void AnAddedAccountOpensAndTheAccountsPaneSwitchesBackToTheFirst()
        {
            const string first = "ui-acct-multi1@alpha.example", second = "ui-acct-multi2@alpha.example";
            using (var app = AppSession.Start(_s, first))
            {
                AccountJobsTests.AddAccount(app, _s, second);
                var main = app.ViewModel<MainPageViewModel>();
                // After the second account is added, the list shows only the second mailbox's
                // mail.
                Assert.True(app.PumpUntil(() => main.Mails.Select(m => m.Subject).SequenceEqual(new[] { "For multi two" })));
                Assert.Equal(new[] { first, second }, Ui(() => main.Accounts.Select(a => a.Account).ToArray()));

                // Picked in the accounts pane: the mailbox shown is the first one's, also after a restart.
                var page = (MainPage)app.Page;
                // CurrentAccount is set before the pane is tapped, so the tap acts on the first
                // account.
                PhoneHost.Run(() => main.CurrentAccount = main.Accounts.Single(a => a.Account == first));
                PhoneHost.Tap(page.AccountsList);
                // The swipe control moves to index 2 after the tap.
                Assert.Equal(2, Ui(() => page.SwipeControl.SelectedIndex));
                Assert.True(app.PumpUntil(() => main.Mails.Select(m => m.Subject).SequenceEqual(new[] { "For multi one" })));
                app.Restart();
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                // The current account chosen in the pane is still current after a restart.
                Assert.Equal(first, Ui(() => App.Locator.ApiHandlersFabric.AccountService.AccountInfo.Account));
            }
        }

        [Fact]
        public void LoggingOutAsksEndsTheSessionAndGoesToTheNextAccountThenToTheServicePicker()
        {
            const string first = "ui-acct-logout1@alpha.example", second = "ui-acct-logout2@alpha.example";
            using (var app = AppSession.Start(_s, first))
            {
                AccountJobsTests.AddAccount(app, _s, second);
                var prefs = Settings(app);
                PhoneHost.Run(() => prefs.GoToAccounts.Execute(null));
                // The page is pumped until both accounts are listed, because the added account may
                // not be there on the first check.
                Assert.True(app.PumpUntil(() => app.Page is AccountsPreferencePage && prefs.Accounts.Count == 2));
                AccountInfo Listed(string email) => Ui(() => prefs.Accounts.Single(a => a.Account == email));
                // The cookie is saved before logout, so the server session can be looked up after
                // the account is gone.
                var secondCookie = Listed(second).Tokens.CookieToken;

                // Cancelled, nothing happens.
                PhoneHost.MessageBoxAnswers.Enqueue(MessageBoxResult.Cancel);
                PhoneHost.Run(() => prefs.GoToExit.Execute(Listed(second)));
                Assert.Equal(Strings.WarningLogout, PhoneHost.MessageBoxes.Single().Text);
                Assert.Equal(second, _s.SessionOwner(secondCookie));

                // Confirmed: the current account's session ends and the other one is shown.
                PhoneHost.Run(() => prefs.GoToExit.Execute(Listed(second)));
                Assert.True(app.PumpUntil(() => prefs.Accounts.Count == 1 && prefs.Account == first));
                Assert.Null(_s.SessionOwner(secondCookie));
                Assert.Equal(first, App.Locator.ApiHandlersFabric.AccountService.AccountInfo.Account);

                // The last one, once her mailbox is shown and its loads and prefetch have ended and
                // stay ended a moment (a reply still on its way would write into her folder again),
                // from its own page: the service picker, and the tile counts nothing.
                var main = App.Locator.MainPageViewModel;
                // This private static flag of PrefetchService is read by reflection to see whether
                // a prefetch is still running.
                var prefetching = typeof(PrefetchService).GetField("_prefetcherLaunched", BindingFlags.NonPublic | BindingFlags.Static);
                bool Idle() => AccountJobsTests.Tile.Count == 1 && !main.InProgress && main.Mails.Any(m => m.Subject == "Still unread") && App.Locator.ContactsViewModel.Account == first
                    && !App.Locator.ContactsViewModel.InProgress && !(bool)prefetching.GetValue(null);
                // Idle is checked twice with a one-second pause between, so a load that finishes
                // and then starts again isn't taken as the end of all activity.
                Assert.True(app.PumpUntil(Idle));
                System.Threading.Thread.Sleep(1000);
                Assert.True(app.PumpUntil(Idle));
                PhoneHost.Run(() =>
                {
                    Pick((AccountsPreferencePage)app.Page, prefs, first);
                    // LogoutAccount is run for the account chosen with Pick. The test expects no
                    // queued answer here and goes straight to the service picker.
                    prefs.LogoutAccount.Execute(prefs.SelectedAccount);
                });
                Assert.True(app.PumpUntil(() => app.Page is SelectServicePage));
                Assert.Empty(App.Locator.ApiHandlersFabric.AccountService.Accounts);
                Assert.Equal(0, AccountJobsTests.Tile.Count);
                // Past the cache's write delay (5 s), nothing of hers is written back.
                System.Threading.Thread.Sleep(6000);
                Assert.False(IsolatedStorageFile.GetUserStoreForApplication().DirectoryExists(first));
            }
        }

        [Fact]
        public void TheFifthLaunchAsksForAReviewAndAfterTheReviewButtonItAsksNoMore()
        {
            using (var app = AppSession.Start(_s, "ui-acct-rate@alpha.example"))
            {
                var page = (MainPage)app.Page;
                var rate = page.RateControl;
                // Each return to the app counts as a launch; the prompt's bar shows when one is due.
                Assert.True(app.PumpUntil(() =>
                {
                    // Each Activate counts as one more launch, so the loop keeps returning to the
                    // app until the prompt's bar is due and shown.
                    if (rate.ToastGrid.Visibility != Visibility.Visible) PhoneHost.Activate();
                    return rate.ToastGrid.Visibility == Visibility.Visible;
                }));
                // A completed manipulation on the bar opens the dialog and hides the application
                // bar.
                PhoneHost.Manipulate(rate.ToastGrid, new ManipulationStartedEventArgs(), null, new ManipulationCompletedEventArgs());
                Assert.True(app.PumpUntil(() => rate.GridDialog.Visibility == Visibility.Visible && !page.ApplicationBar.IsVisible));
                Assert.All(Ui(() => new[] { rate.ToastTextBlock.Text, rate.MsgHeader.Text, (string)rate.BtnReview.Content, (string)rate.BtnNo.Content, (string)rate.NeverCheckBox.Content }),
                    text => Assert.False(string.IsNullOrEmpty(text)));

                // The control's bindings to the page's review and feedback commands are done here;
                // the feedback link (inside the RichTextBox, which the stand-in doesn't build) is
                // clicked through its handler. Both end at the phone's launchers.
                var main = app.ViewModel<MainPageViewModel>();
                PhoneHost.Run(() =>
                {
                    rate.CommandReview = main.CommandReview;
                    rate.CommandFeedback = main.CommandFeedback;
                    // The private click handler is called through reflection with a null sender,
                    // as the link inside the RichTextBox would call it.
                    typeof(RateMePlease).GetMethod("Hyperlink_OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(rate, new object[] { null, new RoutedEventArgs() });
                });
                // Feedback opens an email compose task addressed to the support address.
                Assert.Equal("support@alpha.example", PhoneHost.Launched.OfType<EmailComposeTask>().Single().To);
                PhoneHost.Click(rate.BtnReview);
                Assert.True(app.PumpUntil(() => rate.GridDialog.Visibility == Visibility.Collapsed && page.ApplicationBar.IsVisible));
                Assert.Single(PhoneHost.Launched.OfType<MarketplaceReviewTask>());
                // Pressing the review button stores RemindMeNever as true, so no later launch
                // shows the prompt.
                Assert.True((bool)IsolatedStorageSettings.ApplicationSettings["RemindMeNever"]);
                PhoneHost.Activate();
                // After the next launch the whole rate control stays collapsed.
                Assert.Equal(Visibility.Collapsed, Ui(() => rate.Visibility));
            }
        }

        [Fact]
        public void OfflineANetworkCommandOnlySaysSoAndARefreshKeepsTheCachedList()
        {
            const string email = "ui-acct-offline@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var main = app.ViewModel<MainPageViewModel>();
                Assert.True(app.PumpUntil(() => main.Mails.Any(m => m.Subject == "Kept offline") && !main.InProgress));
                // The network type is set to None to take the phone offline; finally restores
                // Wireless80211, because the property is static and other tests would run offline
                // too.
                NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                try
                {
                    PhoneHost.Run(() => main.SearchText = "Kept");
                    app.TapAppBar("search");
                    app.TapAppBar("refresh");
                    Assert.True(app.PumpUntil(() => !main.InProgress));
                    // Search and refresh each show one no-connection box, two in all.
                    Assert.Equal(new[] { Strings.Error_NoConnection, Strings.Error_NoConnection }, PhoneHost.MessageBoxes.Select(b => b.Text));
                    Assert.False(Ui(() => main.IsSearchEnabled));
                    // The refresh failed, so the cached list is kept as it was.
                    Assert.Equal(new[] { "Kept offline" }, Ui(() => main.Mails.Select(m => m.Subject).ToArray()));

                    // A sign-in is not sent; the login view says why.
                    int sessions = _s.State(s => s.Sessions.Count);
                    PhoneHost.Tap(((MainPage)app.Page).AccButton);
                    Assert.True(PhoneHost.TapAppBar("add"));
                    Assert.True(app.PumpUntil(() => app.Page is SelectServicePage));
                    var login = AccountJobsTests.LoginView<LoginView>(app, "TeldeRia");
                    PhoneHost.TypeText(login.LoginBox, email);
                    PhoneHost.TypeText(login.PasswordBox, "ui-acct-pw");
                    PhoneHost.Click(login.LoginController);
                    // The third box comes from the login attempt, and the test waits for the login
                    // view model to stop working before checking it.
                    Assert.True(app.PumpUntil(() => PhoneHost.MessageBoxes.Count == 3 && !app.ViewModel<LoginPageViewModel>().InProgress));
                    Assert.Equal(Strings.Error_NoConnection, PhoneHost.MessageBoxes.Last().Text);
                    Assert.Equal(sessions, _s.State(s => s.Sessions.Count));
                }
                finally
                {
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                }
            }
        }

        [Fact]
        public void ACrashIsReportedAtTheNextStartAndEachStartRunsAnAnalyticsSession()
        {
            const string email = "ui-acct-crash@alpha.example";
            // The call logs are static and shared, so they are cleared under their own locks
            // before the app starts.
            lock (CrashHandler.Calls) CrashHandler.Calls.Clear();
            lock (FlurryWP8SDK.Api.Calls) FlurryWP8SDK.Api.Calls.Clear();
            using (var app = AppSession.Start(_s, email))
            {
                // Launched, the session starts before anything is logged.
                Assert.Equal("StartSession", FlurryWP8SDK.Api.Calls.First().Method);
                Assert.Contains("HandleCrashes", CrashHandler.Calls);

                // A fault on the UI thread; the next start sends it.
                PhoneHost.Dispatcher.BeginInvoke(() => throw new InvalidOperationException("crash in a page"));
                Assert.True(app.PumpUntil(() => PhoneHost.UnhandledExceptions.Any(e => e.Message == "crash in a page")));
                // The crash is not reported while the faulting run is still going; the report is
                // sent at the next start.
                Assert.DoesNotContain("Report(InvalidOperationException: crash in a page)", CrashHandler.Calls);
                app.Restart();
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                Assert.Contains("Report(InvalidOperationException: crash in a page)", CrashHandler.Calls);

                // A return to the app starts a session again; so does a start by a tap on a toast,
                // which is logged.
                lock (FlurryWP8SDK.Api.Calls) FlurryWP8SDK.Api.Calls.Clear();
                PhoneHost.Activate();
                Assert.Equal("StartSession", FlurryWP8SDK.Api.Calls.First().Method);
                PhoneHost.Close();
                lock (FlurryWP8SDK.Api.Calls) FlurryWP8SDK.Api.Calls.Clear();
                // A new App builds a new root frame after Close, so the launch below is a cold
                // start.
                PhoneHost.RootFrame = Ui(() => (PhoneApplicationFrame)new App().RootVisual);
                // The fromPush=1 query marks the start as coming from a tap on a toast, which is
                // logged as OpenByPush after the session has started.
                PhoneHost.Launch("/View/Pages/ReadMailPage.xaml?type=mail&from=tom@beta.example&to=" + email + "&subject=Hi&folder=0&id=1&fromPush=1");
                Assert.True(app.PumpUntil(() => FlurryWP8SDK.Api.Calls.Any(c => c.ToString() == "LogEvent(OpenByPush)")));
                Assert.Equal("StartSession", FlurryWP8SDK.Api.Calls.First().Method);
            }
        }
    }
}
