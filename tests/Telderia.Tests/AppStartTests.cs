/*
 * Runs the app's start-up path end to end. Program.Start launches it with a list that collects
 * page names as they are shown, PhoneHost.PumpUntil drives the UI thread until a condition holds
 * or Timeout passes, and PhoneHost.Run executes reads and writes on that thread. Each test starts
 * from an empty settings store and ends by wiping the session, so stored accounts never carry over
 * between tests of the shared collection.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Controls;
using Telderia.Example;
using Telderia.Model;
using Telderia.UI.View.Controls;
using Telderia.UI.ViewModel;
using Telderia.UI.ViewModel.Page;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>
    /// The app started as the phone starts it (manifest start page on the phone stand-in's UI thread),
    /// against the mail stand-in.
    /// </summary>
    [Collection("stand-in")]
    public class AppStartTests : IDisposable
    {
        /// <summary>
        /// Every PumpUntil wait gets this bound, and its bool result is asserted.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly StandIn _standIn;

        /// <summary>
        /// Wiping the store first is what makes the first start below find no account and route to
        /// the service picker.
        /// </summary>
        public AppStartTests(StandIn standIn)
        {
            _standIn = standIn;
            AppSession.WipeStore();
        }

        /// <summary>
        /// Ends the app session and calls UseApiSettings on the shared fixture, so the next test in
        /// the collection begins from the same settings.
        /// </summary>
        public void Dispose()
        {
            AppSession.Wipe();
            _standIn.UseApiSettings();
        }

        /// <summary>
        /// Reads, on the UI thread, the view model of the page now in the frame; the as-cast gives
        /// null when that page's DataContext is not a T.
        /// </summary>
        private static T Shown<T>(PhoneApplicationFrame frame) where T : class
        {
            return PhoneHost.Run(() => ((PhoneApplicationPage)frame.Content).DataContext as T);
        }

        [Fact]
        public void WithoutAStoredAccountItOpensTheServicePickerAndAfterASignInItOpensTheMailList()
        {
            // The first start must pass through RoutingPage and then show only the picker, in that
            // order.
            var pages = new List<string>();
            var frame = Program.Start(pages);
            Assert.True(PhoneHost.PumpUntil(() => pages.Contains("SelectServicePage"), Timeout));
            Assert.Equal(new[] { "RoutingPage", "SelectServicePage" }, pages);

            // The own service, then its login view: e-mail and password, and the login button.
            PhoneHost.Run(() => Shown<SelectServicePageViewModel>(frame).NavigateToLoginPage.Execute("TeldeRia"));
            Assert.True(PhoneHost.PumpUntil(() => pages.Contains("LoginPage"), Timeout));
            // The cast throws if the login page shows a view other than LoginView.
            var view = PhoneHost.Run(() => (LoginView)Shown<LoginPageViewModel>(frame).ServiceContent);
            PhoneHost.Run(() =>
            {
                view.LoginBox.Text = "start@alpha.example";
                view.PasswordBox.Password = "start-pw";
            });
            PhoneHost.Click(view.LoginController);
            Assert.True(PhoneHost.PumpUntil(() => pages.Contains("MainPage"), Timeout));

            // Started again, the app restores the account and opens its mail list.
            AppSession.EndApp();
            var restarted = new List<string>();
            frame = Program.Start(restarted);
            Assert.True(PhoneHost.PumpUntil(() => restarted.Contains("MainPage"), Timeout));
            var main = Shown<MainPageViewModel>(frame);
            Assert.Equal("start@alpha.example", PhoneHost.Run(() => main.CurrentAccount.Account));
            // Mails arrive after the page is shown, so the list is pumped for instead of read
            // once.
            Assert.True(PhoneHost.PumpUntil(() => main.Mails.Any(m => m.Subject == "Welcome to Telderia"), Timeout));
        }

        [Fact]
        public void TheAccountOfTheSingleAccountVersionIsMovedIntoTheListWithItsSettingsAndKeepsTheOthers()
        {
            // Seeds the store with an older layout: one AccountInfo and one PreferenceInfo under
            // their type names, plus a "preferences" list for another account.
            var store = IsolatedStorageSettings.ApplicationSettings;
            store[typeof(AccountInfo).FullName] = new AccountInfo { Account = "old@alpha.example" };
            store[typeof(PreferenceInfo).FullName] = new PreferenceInfo { IsNotificationEnabled = false };
            store["preferences"] = new List<PreferenceInfo> { new PreferenceInfo { AccountName = "other@alpha.example", IsNotificationEnabled = false } };
            store.Save();
            // The account is found from the old key before any reload.
            Assert.True(new ViewModelLocator().ApiHandlersFabric.AccountService.IfAccountExist());

            // The app ends; its next start reads what was stored.
            PhoneHost.ReloadSettings();
            // After the reload, a new locator reads the store as a fresh start would.
            var accounts = new ViewModelLocator().ApiHandlersFabric.AccountService;
            Assert.Equal("old@alpha.example", accounts.Accounts.Single().Account);
            // The old account keeps the setting from the single PreferenceInfo, and the other
            // account's entry survives.
            Assert.False(accounts.GetPreferences("old@alpha.example").IsNotificationEnabled);
            Assert.False(accounts.GetPreferences("other@alpha.example").IsNotificationEnabled);
        }
    }
}
