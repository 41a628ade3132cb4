using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using DorvaTec;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Notification;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Telderia.Model;
using Telderia.Stubs.MailServer;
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
    /// Signing in, signing up, sessions, push and the tile, driven through the app's pages on the
    /// phone stand-in against the mail stand-in.
    /// </summary>
    [Collection("stand-in")]
    public class AccountJobsTests
    {
        private readonly StandIn _s;

        public AccountJobsTests(StandIn standIn)
        {
            _s = standIn;
        }

        private static T Ui<T>(Func<T> read) => PhoneHost.Run(read);

        /// <summary>From the service picker to the login page of that service; its sign-in view.</summary>
        internal static T LoginView<T>(AppSession app, string service) where T : class
        {
            PhoneHost.Run(() => app.ViewModel<SelectServicePageViewModel>().NavigateToLoginPage.Execute(service));
            Assert.True(app.PumpUntil(() => app.Page is LoginPage));
            return Ui(() => (T)app.ViewModel<LoginPageViewModel>().ServiceContent);
        }

        [Fact]
        public void AnotherProvidersMailboxSignsInWithManualServerSettingsAndTheCaptcha()
        {
            const string email = "ui-acct-imap@collected-ui.example";
            using (var app = AppSession.Start(_s))
            {
                var view = LoginView<OtherLoginView>(app, "Other");
                // Labelled fields; left empty, the error box says why.
                PhoneHost.Click(view.LoginController);
                Assert.Equal(("Email", "Password", "Log in"), Ui(() => (view.LoginBoxTextBlock.Text, view.PasswordBoxTextBlock.Text, (string)view.LoginController.Content)));
                Assert.Equal(Strings.Login_Error_IncorrectLoginOrPass, Ui(() => view.ErrorCredential.Visibility == Visibility.Visible ? view.ErrorCredential.Text : null));
                PhoneHost.TypeText(view.LoginBox, email);
                PhoneHost.TypeText(view.PasswordBox, "imap-pw");
                PhoneHost.Click(view.LoginController);

                // 708: the server settings appear, filled from the address's domain.
                Assert.True(app.PumpUntil(() => view.OtherSettings.Visibility == Visibility.Visible));
                Assert.Equal("imap.collected-ui.example", Ui(() => view.OtherSettings.HostBox.Text));
                Assert.Equal("smtp.collected-ui.example", Ui(() => view.OtherSettings.OutgoingHostBox.Text));

                // A wrong port is flagged; after three failures the service wants the captcha.
                PhoneHost.TypeText(view.OtherSettings.PortBox, "99999");
                for (int i = 1; i <= 3; i++)
                {
                    PhoneHost.Click(view.LoginController);
                    Assert.True(app.PumpUntil(() => view.OtherSettings.ErrorPort.Visibility == Visibility.Visible && _s.State(s => s.DomainSettingsFailures) == i));
                }
                PhoneHost.TypeText(view.OtherSettings.PortBox, "993");
                // A captcha that does not come (its request finds no proxy) leaves the service's message.
                var proxy = WebRequest.DefaultWebProxy;
                _s.Server.Log = line => { if (line.Contains("/signup/external/unknown")) WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1"); };
                try
                {
                    PhoneHost.Click(view.LoginController);
                    Assert.True(app.PumpUntil(() => view.ErrorCredential.Visibility == Visibility.Visible));
                }
                finally
                {
                    _s.Server.Log = null;
                    WebRequest.DefaultWebProxy = proxy;
                }
                Assert.Equal(Visibility.Collapsed, Ui(() => view.OtherSettings.CaptchaPanel.Visibility));
                PhoneHost.Click(view.LoginController);
                Assert.True(app.PumpUntil(() => view.OtherSettings.CaptchaPanel.Visibility == Visibility.Visible && _s.State(s => s.SwaCaptchaAnswer) != null));

                PhoneHost.TypeText(view.OtherSettings.CaptchaAnswerBox, _s.State(s => s.SwaCaptchaAnswer));
                PhoneHost.Click(view.LoginController);
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                var collected = _s.State(s => s.Account(email));
                Assert.Equal("external", collected.Provider);
                Assert.Equal("993", (string)collected.Collector["collect"]["port"]);
                Assert.Equal(email, Ui(() => App.Locator.ApiHandlersFabric.AccountService.AccountInfo.Account));

                // Its session, once ended, is renewed with the password like the own service's.
                Assert.True(RenewedOnRefresh(app, email));
            }
        }

        [Theory]
        [InlineData("ui-acct-oauth@gmail.com", AccountProviderType.Google, "accounts.google.com")]
        [InlineData("ui-acct-live@outlook.com", AccountProviderType.Outlook, "login.live.com")]
        public void AnOAuthAddressSwitchesToTheProvidersPageAndSignsInWithTheCodeItRedirectsWith(string email, AccountProviderType type, string host)
        {
            using (var app = AppSession.Start(_s))
            {
                var login = LoginView<LoginView>(app, "TeldeRia");
                PhoneHost.TypeText(login.LoginBox, email);
                PhoneHost.TypeText(login.PasswordBox, ""); // leaving the address box looks up its provider
                Assert.True(app.PumpUntil(() => app.ViewModel<LoginPageViewModel>().ServiceContent is OAuthUserControl));
                var control = Ui(() => (OAuthUserControl)app.ViewModel<LoginPageViewModel>().ServiceContent);
                var browser = Ui(() => control.WebBrowser);
                Assert.True(app.PumpUntil(() => browser.Source != null));
                Assert.Equal(host, browser.Source.Host);

                // A refused consent, or a code the provider doesn't take, opens its sign-in page again.
                foreach (var answer in new[] { "?error=access_denied", "?code=unknown" })
                {
                    PhoneHost.Run(() => browser.Navigate(new Uri(OAuth2AccountProvider.RedirectUrl + answer)));
                    Assert.True(app.PumpUntil(() => browser.Visibility == Visibility.Visible && browser.Source.Host == host), answer);
                }

                // The provider's page (the browser's part, which the stand-in browser does not
                // load) answers with a redirect carrying the code; the control takes it from there.
                var request = (HttpWebRequest)WebRequest.Create(browser.Source);
                request.AllowAutoRedirect = false;
                string redirect;
                using (var response = (HttpWebResponse)request.GetResponse()) redirect = response.Headers["Location"];
                PhoneHost.Run(() => browser.Navigate(new Uri(redirect)));

                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                var account = Ui(() => App.Locator.ApiHandlersFabric.AccountService.AccountInfo);
                Assert.Equal(email, account.Account);
                Assert.Equal(type, account.AccountAccountProviderType);
                Assert.Equal(email, _s.SessionOwner(account.Tokens.CookieToken));
                Assert.EndsWith("|" + email, _s.State(s => s.Tokens["refresh:" + account.Password]));

                // Its session is renewed with the refresh token, again and again.
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(RenewedOnRefresh(app, email), "renewal " + i);
                }
                Assert.IsType<MainPage>(app.Page);
                // The control renews the provider's access token with it too.
                Assert.Equal(Telderia.Api.Network.CallbackResults.Successful, control.RefreshAccessToken(account.Password).WaitFor(AppSession.Timeout).Result);
            }
        }

        /// <summary>Ends the account's sessions and refreshes the list: true once a renewed session has loaded it.</summary>
        private bool RenewedOnRefresh(AppSession app, string email)
        {
            var main = app.ViewModel<MainPageViewModel>();
            Assert.True(app.PumpUntil(() => !main.InProgress));
            EndSessions(email);
            app.TapAppBar("refresh");
            return app.PumpUntil(() => _s.State(s => s.Sessions.Values.Any(x => x.Email == email)) && !main.InProgress);
        }

        private void EndSessions(string email) => _s.State(s =>
        {
            foreach (var id in s.Sessions.Where(x => x.Value.Email == email).Select(x => x.Key).ToList()) s.Sessions.Remove(id);
            return 0;
        });

        [Fact]
        public void AnEndedSessionIsRenewedSilentlyAndTheListStillComes()
        {
            const string email = "ui-acct-renew@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var main = app.ViewModel<MainPageViewModel>();
                Assert.True(app.PumpUntil(() => main.Mails.Any(m => m.Subject == "Renewed") && !main.InProgress));
                EndSessions(email);
                PhoneHost.Run(() => main.Mails.Clear());
                app.TapAppBar("refresh");

                Assert.True(app.PumpUntil(() => main.Mails.Any(m => m.Subject == "Renewed")));
                var account = Ui(() => App.Locator.ApiHandlersFabric.AccountService.AccountInfo);
                Assert.Equal(email, _s.SessionOwner(account.Tokens.CookieToken));
                Assert.Equal(account.Tokens.CookieToken, App.Locator.ApiHandlersFabric.AccountService.Accounts.Single().Tokens.CookieToken);
            }
        }

        [Theory]
        [InlineData("ui-acct-expire@alpha.example", typeof(LoginView), "View/Controls/LoginView.xaml")]
        [InlineData("ui-acct-expire@kestrel.example", typeof(OtherLoginView), "View/Controls/OtherLoginView.xaml")]
        public void ASessionThatCannotBeRenewedEndsOnTheLoginPageForThatAddress(string email, Type viewType, string xaml)
        {
            using (var app = AppSession.Start(_s, email))
            {
                var main = app.ViewModel<MainPageViewModel>();
                Assert.True(app.PumpUntil(() => !main.InProgress && main.Folders.Any() && _s.State(s => s.PushSubscriptions.Any(p => p.Account == email))));
                _s.State(s => s.Account(email).Password = "changed elsewhere");
                EndSessions(email);
                app.TapAppBar("refresh");

                Assert.True(app.PumpUntil(() => app.Page is LoginPage && viewType.IsInstanceOfType(app.ViewModel<LoginPageViewModel>().ServiceContent)));
                Assert.Equal(email, app.ViewModel<LoginPageViewModel>().Email);
                // The page shows its sign-in view (its ContentControl's binding, done here); loaded, the
                // view gives the address to its model, whose Email the address box's binding shows.
                var view = Ui(() => (UserControl)app.ViewModel<LoginPageViewModel>().ServiceContent);
                PhoneHost.Run(() => ((LoginPage)app.Page).LayoutRoot.Children.Add(view));
                Assert.Equal(email, Ui(() => ((LoginViewModel)view.DataContext).Email));
                Assert.Equal("{Binding Email, Mode=TwoWay}", Declared(xaml, "LoginBox", "Text"));
                Assert.Empty(App.Locator.ApiHandlersFabric.AccountService.Accounts);
                Assert.True(app.PumpUntil(() => !_s.State(s => s.PushSubscriptions.Any(p => p.Account == email))));
                // With no account left, back leads to the service picker.
                Assert.True(PhoneHost.PressBack());
                Assert.True(app.PumpUntil(() => app.Page is SelectServicePage));
            }
        }

        /// <summary>An attribute a view's XAML gives a named element: the bindings the stand-in doesn't evaluate.</summary>
        internal static string Declared(string xaml, string name, string attribute, [CallerFilePath] string here = "")
        {
            var doc = XDocument.Load(Path.Combine(Path.GetDirectoryName(here), "../../003_TelderiaUI/src", xaml));
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            return (string)doc.Descendants().Single(e => (string)e.Attribute(x + "Name") == name).Attribute(attribute);
        }

        [Fact]
        public void AnAddressOfAProviderWithItsOwnViewOffersItsDomainsAndCompletesABareName()
        {
            const string Xaml = "View/Controls/OtherLoginView.xaml";
            using (var app = AppSession.Start(_s))
            {
                var other = LoginView<OtherLoginView>(app, "Other");
                PhoneHost.TypeText(other.LoginBox, "leo@rambler.ru");
                PhoneHost.TypeText(other.PasswordBox, ""); // leaving the address box looks up its provider
                Assert.True(app.PumpUntil(() => app.ViewModel<LoginPageViewModel>().ServiceContent is OtherLoginView v && v != other));
                var view = Ui(() => (OtherLoginView)app.ViewModel<LoginPageViewModel>().ServiceContent);
                PhoneHost.Run(() => ((LoginPage)app.Page).LayoutRoot.Children.Add(view));
                var vm = Ui(() => (OtherLoginViewModel)view.DataContext);
                Assert.Equal("leo@rambler.ru", Ui(() => vm.Email));

                // On focus the provider's domains are offered (the list's ItemsSource and Visibility
                // bindings, declared in the view, are read here from its model).
                PhoneHost.TypeText(view.LoginBox, "leo");
                Assert.Equal(("{Binding DomainList}", "{Binding ShowMailList, Converter={StaticResource BooleanToVisibilityConverter}}"),
                    (Declared(Xaml, "DomainListBox", "ItemsSource"), Declared(Xaml, "DomainListBox", "Visibility")));
                Assert.True(Ui(() => vm.ShowMailList));
                Assert.Equal(new[] { "@rambler.ru", "@lenta.ru", "@ro.ru" }, Ui(() => vm.DomainList.ToArray()));

                // The box's two-way binding, done here, hands the bare name to the model; leaving
                // the box completes it with the first domain and closes the list.
                PhoneHost.Run(() => vm.Email = view.LoginBox.Text);
                PhoneHost.TypeText(view.PasswordBox, "");
                Assert.Equal("leo@rambler.ru", Ui(() => vm.Email));
                Assert.False(Ui(() => vm.ShowMailList));
            }
        }

        [Fact]
        public void TheLoginViewsLinksOpenPasswordRecoveryAndTheSignUpPageWhereANewMailboxGetsTheCaptchaAndOpens()
        {
            const string email = "ui-acct-signup@alpha.example";
            using (var app = AppSession.Start(_s))
            {
                var login = LoginView<LoginView>(app, "TeldeRia");
                Assert.Equal(Visibility.Visible, Ui(() => login.ForgetPassHyperlink.Visibility));
                PhoneHost.Click(login.ForgetPassHyperlink);
                // The phone's browser is beyond the host's edge: what is launched is the end here.
                Assert.Equal("https://m.webpost.example/cgi-bin/passremind", PhoneHost.Launched.OfType<WebBrowserTask>().Single().Uri.ToString());

                PhoneHost.Click(login.SignController);
                Assert.True(app.PumpUntil(() => app.Page is SignUpPage && app.ViewModel<SignUpPageViewModel>().Captcha != null));
                Assert.Single(PhoneHost.Launched);
                var page = (SignUpPage)app.Page;
                var vm = app.ViewModel<SignUpPageViewModel>();
                string Answer() => _s.State(s => s.Captchas.Values.Single(c => c.Image.SequenceEqual(((BitmapImage)vm.Captcha).Bytes)).Answer);
                // The form's two-way bindings are done here: what is typed goes to the model.
                PhoneHost.TypeText(page.emailBox, "ui-acct-signup@elsewhere.example");
                PhoneHost.Run(() =>
                {
                    vm.Email = page.emailBox.Text;
                    page.Focus();
                    vm.Name = "Sia";
                    vm.LastName = "Signup";
                    vm.Birthday = new DateTime(1991, 2, 3);
                    vm.Password = "signup-pw";
                    vm.Answer = "Blue";
                    vm.CaptchaAnswer = "0";
                });
                // Only the service's own domains are kept; any other is replaced on leaving the box.
                Assert.Equal(email, Ui(() => vm.Email));
                var shown = Ui(() => vm.Captcha);
                PhoneHost.Run(() => vm.Register.Execute(null));
                Assert.True(app.PumpUntil(() => vm.Error == "Wrong captcha code" && vm.Captcha != shown && !vm.InProgress));
                Assert.Null(_s.State(s => s.Account(email)));

                PhoneHost.Run(() => vm.CaptchaAnswer = Answer());
                PhoneHost.Run(() => vm.Register.Execute(null));
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                Assert.Equal(("Sia", "Signup", "1"), _s.State(s => (s.Account(email).FirstName, s.Account(email).LastName, s.Account(email).Sex)));
                Assert.Equal(email, Ui(() => App.Locator.ApiHandlersFabric.AccountService.AccountInfo.Account));

                // Its session, once ended, is renewed with the password given at sign-up.
                Assert.True(RenewedOnRefresh(app, email));
                Assert.IsType<MainPage>(app.Page);
            }
        }

        /// <summary>Signs in one more mailbox as a user adds one: accounts pane, app bar "add", the own service.</summary>
        internal static void AddAccount(AppSession app, StandIn s, string email)
        {
            PhoneHost.Tap(((MainPage)app.Page).AccButton);
            Assert.True(PhoneHost.TapAppBar("add"));
            Assert.True(app.PumpUntil(() => app.Page is SelectServicePage));
            var login = LoginView<LoginView>(app, "TeldeRia");
            PhoneHost.TypeText(login.LoginBox, email);
            PhoneHost.TypeText(login.PasswordBox, s.State(x => x.Account(email).Password));
            PhoneHost.Click(login.LoginController);
            Assert.True(app.PumpUntil(() => app.Page is MainPage && App.Locator.ApiHandlersFabric.AccountService.AccountInfo.Account == email));
        }

        /// <summary>A phone whose push channels were all closed.</summary>
        internal static void ClosePushChannels()
        {
            foreach (var channel in HttpNotificationChannel.OpenChannels) channel.Close();
        }

        /// <summary>The account's settings page saved with notifications on or off; then, still on the UI thread, meanwhile.</summary>
        internal static void SaveNotifications(AppSession app, string email, bool on, Action meanwhile = null)
        {
            var prefs = Ui(() => App.Locator.PreferenceViewModel);
            PhoneHost.Run(() =>
            {
                prefs.SelectedAccount = App.Locator.ApiHandlersFabric.AccountService.Accounts.Single(a => a.Account == email);
                prefs.GoToAccount.Execute(null);
                prefs.IsNotificationEnabled = on;
                prefs.SavePreference.Execute(null);
                meanwhile?.Invoke();
            });
            Assert.True(app.PumpUntil(() => app.Page is MainPage));
        }

        private PushSubscription Subscription(string email) => _s.State(s => s.PushSubscriptions.SingleOrDefault(p => p.Account == email));

        [Fact]
        public void PushIsSubscribedAtStartAndForAddedAccountsAndDroppedWhenTurnedOff()
        {
            const string first = "ui-acct-push1@alpha.example", second = "ui-acct-push2@alpha.example";
            ClosePushChannels();
            using (var app = AppSession.Start(_s, first))
            {
                Assert.True(app.PumpUntil(() => Subscription(first) != null));
                var channel = HttpNotificationChannel.Find("ToastChannel");
                Assert.True(channel.IsShellToastBound && channel.IsShellTileBound);
                Assert.Equal(channel.ChannelUri.ToString(), Subscription(first).Token);
                Assert.Equal(first, _s.SessionOwner(Subscription(first).Mpop));

                // Each start subscribes again, with the channel the phone kept.
                _s.State(s => s.PushSubscriptions.RemoveAll(p => p.Account == first));
                app.Restart();
                Assert.True(app.PumpUntil(() => Subscription(first) != null));
                Assert.Equal(channel.ChannelUri.ToString(), Subscription(first).Token);

                AddAccount(app, _s, second);
                Assert.True(app.PumpUntil(() => Subscription(second) != null && Subscription(first) != null));
                Assert.Equal(Subscription(first).Token, Subscription(second).Token);

                // Notifications off for the first: the device is subscribed for the second only;
                // off for that one too, the channel is closed.
                SaveNotifications(app, first, false);
                SaveNotifications(app, second, false);
                Assert.True(app.PumpUntil(() => Subscription(first) == null && HttpNotificationChannel.Find("ToastChannel") == null));
                Assert.NotNull(Subscription(second));

                // On again: a new channel, whose URI comes later on the UI thread (held here for up to 2 s);
                // what is sent meanwhile is not the closed one's (the server's state is read as each request is answered).
                var closed = Subscription(second).Token;
                var sent = new List<string>();
                _s.Server.Log = line => { if (line.Contains("/set_settings")) lock (sent) sent.Add(Subscription(first)?.Token); };
                try
                {
                    SaveNotifications(app, first, true, () => System.Threading.SpinWait.SpinUntil(() => { lock (sent) return sent.Count > 0; }, 2000));
                    Assert.True(app.PumpUntil(() => HttpNotificationChannel.Find("ToastChannel")?.ChannelUri?.ToString() is string uri && Subscription(first)?.Token == uri));
                }
                finally
                {
                    _s.Server.Log = null;
                }
                lock (sent) Assert.DoesNotContain(closed, sent);
            }
        }

        /// <summary>The query a toast for that mail carries (the ToastRunParam the push subscription registers).</summary>
        private string ToastParam(string email, string subject)
        {
            var m = _s.Message(email, subject);
            return "/View/Pages/ReadMailPage.xaml?type=mail&from=tom@beta.example&to=" + email + "&subject=" + Uri.EscapeDataString(subject) + "&folder=" + m.FolderId + "&id=" + m.Id + "&fromPush=1";
        }

        /// <summary>The read page shows that mail (it is marked read on the server once its body came).</summary>
        private static bool ShownMail(string subject)
        {
            return (PhoneHost.CurrentPage?.DataContext as ReadMailPageViewModel)?.SelectedItem?.Subject == subject;
        }

        [Fact]
        public void AToastShowsInTheRunningAppOpensItsMailWhenTappedAndStartsTheAppOnThatMail()
        {
            const string email = "ui-acct-toast@alpha.example";
            ClosePushChannels();
            using (var app = AppSession.Start(_s, email))
            {
                Assert.True(app.PumpUntil(() => Subscription(email) != null && app.Page is MainPage));
                // Settings saved meanwhile subscribe again on the same channel; a toast still shows once.
                SaveNotifications(app, email, true);
                int before = Popup.OpenPopups.Count;
                Assert.True(PhoneHost.DeliverToast("ToastChannel", new Dictionary<string, string>
                {
                    ["wp:Text1"] = "Tom Toast", ["wp:Text2"] = "Toast news", ["wp:Param"] = ToastParam(email, "Toast news")
                }));
                Assert.True(app.PumpUntil(() => Popup.OpenPopups.Count > before));
                var popup = Ui(() => Popup.OpenPopups.Skip(before).Single());
                Assert.Equal(new[] { "Tom Toast", "Toast news" }, Ui(() => ((StackPanel)popup.Child).Children.OfType<TextBlock>().Select(t => t.Text).ToArray()));
                PhoneHost.Tap(Ui(() => popup.Child));
                Assert.True(app.PumpUntil(() => ShownMail("Toast news") && !_s.Message(email, "Toast news").Unread));

                // A toast for an account not shown: its mail opens and stays; that account is shown
                // with its own cache, so the other one's list, offline, is still its own.
                const string other = "ui-acct-toast2@alpha.example";
                PhoneHost.PressBack();
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                AddAccount(app, _s, other);
                var main = app.ViewModel<MainPageViewModel>();
                var cache = App.Locator.ApiHandlersFabric.CacheHandler;
                // (The sign-in's await ends off the UI thread here, so the list is fetched again into the account's cache.)
                Assert.True(app.PumpUntil(() => !main.InProgress));
                app.TapAppBar("refresh");
                Assert.True(app.PumpUntil(() => !main.InProgress && cache.GetMailHeaderList("0").Any(m => m.Subject == "For toast two")));
                Assert.True(PhoneHost.DeliverToast("ToastChannel", new Dictionary<string, string>
                {
                    ["wp:Text1"] = "Tom Toast", ["wp:Text2"] = "Other news", ["wp:Param"] = ToastParam(email, "Other news")
                }));
                Popup toast = null;
                Assert.True(app.PumpUntil(() => (toast = Popup.OpenPopups.FirstOrDefault(p => ((StackPanel)p.Child).Children.OfType<TextBlock>().Any(t => t.Text == "Other news"))) != null));
                PhoneHost.Tap(Ui(() => toast.Child));
                Assert.True(app.PumpUntil(() => ShownMail("Other news") && !_s.Message(email, "Other news").Unread));
                // The switch reloads the main list while the mail is open; the mail keeps its body.
                Assert.True(app.PumpUntil(() => !main.InProgress && main.Mails.Any(m => m.Subject == "Other news")));
                PhoneHost.PumpUntilIdle();
                Assert.True(Ui(() => ShownMail("Other news")));
                Assert.Contains("Elsewhere", Ui(() => ((ReadMailPageViewModel)PhoneHost.CurrentPage.DataContext).SelectedItem.Body));
                PhoneHost.PressBack();
                Assert.True(app.PumpUntil(() => app.Page is MainPage && !main.InProgress));
                NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                try
                {
                    PhoneHost.Run(() => main.CurrentAccount = main.Accounts.Single(a => a.Account == other));
                    Assert.True(app.PumpUntil(() => !main.InProgress));
                    Assert.Equal(new[] { "For toast two" }, Ui(() => main.Mails.Select(m => m.Subject).ToArray()));
                }
                finally
                {
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                }

                // Closed, then started by a tap on the phone's toast: straight onto that mail.
                PhoneHost.Close();
                PhoneHost.RootFrame = Ui(() => (PhoneApplicationFrame)new App().RootVisual);
                PhoneHost.Launch(ToastParam(email, "Cold news"));
                Assert.True(app.PumpUntil(() => ShownMail("Cold news") && !_s.Message(email, "Cold news").Unread));
                // Its deletion asked and cancelled: the mail stays, with nothing in progress.
                var read = Ui(() => (ReadMailPageViewModel)PhoneHost.CurrentPage.DataContext);
                int boxes = PhoneHost.MessageBoxes.Count;
                PhoneHost.MessageBoxAnswers.Enqueue(MessageBoxResult.Cancel);
                app.TapAppBar("delete");
                Assert.True(app.PumpUntil(() => PhoneHost.MessageBoxes.Count > boxes));
                PhoneHost.PumpUntilIdle();
                Assert.False(Ui(() => read.InProgress));
            }
        }

        [Fact]
        public void AToastNamingNoMailOnlyShowsAndOneTappedOnAnotherPageOpensItsMailWhoseBackGoesToTheList()
        {
            const string email = "ui-acct-toast3@alpha.example", subject = "Q&A #2 at 100%";
            ClosePushChannels();
            using (var app = AppSession.Start(_s, email))
            {
                Assert.True(app.PumpUntil(() => Subscription(email) != null && app.Page is MainPage));
                int before = Popup.OpenPopups.Count;
                Assert.True(PhoneHost.DeliverToast("ToastChannel", new Dictionary<string, string> { ["wp:Text1"] = "Tom", ["wp:Text2"] = "No mail" }));
                Assert.True(app.PumpUntil(() => Popup.OpenPopups.Count > before));
                PhoneHost.Tap(Ui(() => Popup.OpenPopups.Skip(before).Single().Child));
                PhoneHost.PumpUntilIdle();
                Assert.Empty(PhoneHost.UnhandledExceptions);
                Assert.IsType<MainPage>(app.Page);

                // Tapped on the settings page: its mail opens; back leads to the mail list.
                app.TapAppBar("settings");
                Assert.True(app.PumpUntil(() => app.Page is PreferencePage));
                Assert.True(PhoneHost.DeliverToast("ToastChannel", new Dictionary<string, string>
                {
                    ["wp:Text1"] = "Tom", ["wp:Text2"] = subject, ["wp:Param"] = ToastParam(email, subject)
                }));
                Popup toast = null;
                Assert.True(app.PumpUntil(() => (toast = Popup.OpenPopups.FirstOrDefault(p => ((StackPanel)p.Child).Children.OfType<TextBlock>().Any(t => t.Text == subject))) != null));
                PhoneHost.Tap(Ui(() => toast.Child));
                Assert.True(app.PumpUntil(() => ShownMail(subject) && !_s.Message(email, subject).Unread));
                Assert.True(PhoneHost.PressBack());
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
            }
        }

        internal static IconicTileData Tile => ShellTile.ActiveTiles.First().Data as IconicTileData ?? new IconicTileData();

        [Fact]
        public void TheTileCountsTheUnreadMailOfAccountsThatNotify()
        {
            const string email = "ui-acct-tile@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var main = app.ViewModel<MainPageViewModel>();
                Assert.True(app.PumpUntil(() => Tile.Count == 2 && !main.InProgress));

                // One read elsewhere: the next refresh counts one.
                _s.State(s => s.Account(email).Messages.First(m => m.Subject == "One").Unread = false);
                app.TapAppBar("refresh");
                Assert.True(app.PumpUntil(() => Tile.Count == 1));

                // Notifications off: the account's mail no longer counts.
                SaveNotifications(app, email, false);
                Assert.True(app.PumpUntil(() => Tile.Count == 0));
            }
        }
    }
}
