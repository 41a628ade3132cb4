using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Telderia.UI.Localization;
using Telderia.UI.ViewModel;

namespace Telderia.UI
{
    /// <summary>
    /// The application: holds the view model locator, the transition frame the pages live in, the
    /// in-app toast, and at start restores the account used last.
    /// </summary>
    public partial class App : Application
    {
        private const string FlurryApiKey = "";
        private const string HockeyAppId = "";

        public App()
        {
            InitializeComponent();
            RootVisual = new TransitionFrame();
            // Unhandled exceptions are kept by the crash reporter; MainPage sends them at the next start.
            HockeyApp.CrashHandler.Instance.Configure(this, HockeyAppId, (PhoneApplicationFrame)RootVisual);
            RestoreAccount();
            // The analytics session covers every start: a launch and a return to the app.
            Microsoft.Phone.Shell.PhoneApplicationService.Current.Launching += (sender, e) => InitFlury();
            Microsoft.Phone.Shell.PhoneApplicationService.Current.Activated += (sender, e) => InitFlury();
            // The compose on screen is kept when the phone puts the app away; the next start reopens it.
            Microsoft.Phone.Shell.PhoneApplicationService.Current.Deactivated += (sender, e) => { if (((PhoneApplicationFrame)Current.RootVisual).Content is View.Pages.WriteMailPage) Locator.SendMailPageViewModel.StoreDraft(); };
        }

        public static ViewModelLocator Locator
        {
            get { return (ViewModelLocator)Current.Resources["Locator"]; }
        }

        public static string AppVersion
        {
            get { return "2.1"; }
        }

        public static string AppVersionGnu
        {
            get { return typeof(App).Assembly.GetName().Version.ToString(); }
        }

        public static void InitFlury()
        {
            FlurryWP8SDK.Api.StartSession(FlurryApiKey);
            FlurryWP8SDK.Api.SetVersion(AppVersion);
        }

        /// <summary>
        /// Work put off until the first page is shown: with an account, its push subscription is
        /// renewed.
        /// </summary>
        public static void InvokePreloadActions(bool isAccountExist)
        {
            if (isAccountExist)
            {
                Locator.PushService.ProcessToastSubscription(true);
            }
        }

        public static void ShowNetworkUnavailable()
        {
            MessageBox.Show(Strings.Error_NoConnection, string.Empty, MessageBoxButton.OK);
        }

        /// <summary>
        /// A toast across the top of the page for some seconds; tapping it calls onTap.
        /// </summary>
        public static void ShowToast(string title, string text = "", EventHandler<System.Windows.Input.GestureEventArgs> onTap = null,
            bool isWrapText = false, int seconds = 3, bool isVibrate = false)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = title });
            content.Children.Add(new TextBlock { Text = text, TextWrapping = isWrapText ? TextWrapping.Wrap : TextWrapping.NoWrap });
            var popup = new Popup { Child = content };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                popup.IsOpen = false;
            };
            if (onTap != null)
            {
                content.Tap += (sender, args) =>
                {
                    popup.IsOpen = false;
                    onTap(sender, args);
                };
            }
            popup.IsOpen = true;
            timer.Start();
        }

        /// <summary>
        /// The account list is kept; the current account is the one used last, else the first.
        /// </summary>
        private static void RestoreAccount()
        {
            var accountService = Locator.ApiHandlersFabric.AccountService;
            if (!accountService.IfAccountExist())
            {
                return;
            }
            var lastEmail = accountService.GetLastEmail();
            var account = accountService.Accounts.FirstOrDefault(x => x.Account == lastEmail) ?? accountService.AccountInfo;
            Locator.SwitchAccount(account);
        }
    }
}
