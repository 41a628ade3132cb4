using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DorvaTec.AccountProviders;
using Microsoft.Phone.Controls;
using Telderia.Api.Network;
using Telderia.Example;
using Telderia.Model;
using Telderia.UI;
using Telderia.UI.View.Pages;
using Telderia.UI.ViewModel;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>
    /// The app on the phone stand-in, started as the phone starts it; optionally with an account that
    /// signed in before (stored as the login page stores it), so it opens on the mail list.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        private readonly StandIn _standIn;

        private AppSession(StandIn standIn)
        {
            _standIn = standIn;
        }

        public List<string> Pages { get; } = new List<string>();

        public PhoneApplicationFrame Frame { get; private set; }

        public static AppSession Start(StandIn standIn, string email = null)
        {
            WipeStore();
            PhoneHost.ResetRecords();
            if (email != null)
            {
                var password = standIn.State(s => s.Account(email).Password);
                // Signed in with the provider the app picks for the address: the own service's or another's.
                AccountProvider provider = new TeldeRiaAccountProvider();
                if (!provider.ProviderDomains.Any(email.Contains)) provider = new OtherAccountProvider();
                var result = provider.Login(new ProfileInfo { Account = email, Password = password }).WaitFor(Timeout);
                Assert.Equal(CallbackResults.Successful, result.Result);
                // Stored as the sign-in stores it, with its default settings, which the start's
                // push subscription reads.
                var locator = new ViewModelLocator();
                var accountService = locator.ApiHandlersFabric.AccountService;
                accountService.AddAccount(result.ResultObject);
                accountService.SaveLastEmail(email);
                accountService.AccountInfo = result.ResultObject;
                locator.TryCreateDefaultPreference();
            }
            var session = new AppSession(standIn);
            session.Frame = Program.Start(session.Pages);
            var landing = email == null ? "SelectServicePage" : "MainPage";
            Assert.True(session.PumpUntil(() => session.Pages.Contains(landing)), string.Join(" -> ", session.Pages));
            return session;
        }

        /// <summary>Starts the app again as the phone does after it ended it, with what it stored.</summary>
        public void Restart()
        {
            EndApp();
            Pages.Clear();
            Frame = Program.Start(Pages);
        }

        /// <summary>
        /// The phone stops an ended app's background work; here that work is sent to a store folder
        /// of its own, so the ended apps and the next one don't open the same files at once.
        /// </summary>
        public static void EndApp()
        {
            PhoneHost.Run(() =>
            {
                App.Locator.PrefetchService.StopPrefetcher();
                App.Locator.ApiHandlersFabric.CacheHandler.SwitchAccount("ended-app-" + Guid.NewGuid().ToString("N"));
            });
        }

        /// <summary>The page on screen.</summary>
        public PhoneApplicationPage Page
        {
            get { return PhoneHost.Run(() => (PhoneApplicationPage)Frame.Content); }
        }

        /// <summary>The view model of the page on screen.</summary>
        public T ViewModel<T>() where T : class
        {
            return PhoneHost.Run(() => (T)((PhoneApplicationPage)Frame.Content).DataContext);
        }

        /// <summary>
        /// Taps the first mail of the main page's list that matches, once it is listed: the test does the
        /// list's ItemsSource binding, the tap selects the item.
        /// </summary>
        public void TapMail(Func<Mail, bool> which)
        {
            var main = App.Locator.MainPageViewModel;
            Mail mail = null;
            Assert.True(PumpUntil(() => Page is MainPage && (mail = main.Mails.FirstOrDefault(which)) != null && !main.InProgress), "listed");
            PhoneHost.Run(() =>
            {
                var list = ((MainPage)Page).MailList;
                list.ItemsSource = main.Mails;
                list.SelectedItem = mail;
            });
        }

        /// <summary>Taps the app-bar button or menu item of the page shown, once the page shows it.</summary>
        public void TapAppBar(string text)
        {
            Assert.True(PumpUntil(() => PhoneHost.TapAppBar(text)), "app bar: " + text);
        }

        /// <summary>Raises a control's own event on the UI thread, as the control does (a list's LoadNew at its end).</summary>
        public static void Raise(object control, string eventName)
        {
            PhoneHost.Run(() => ((Delegate)control.GetType().GetField(eventName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(control))?.DynamicInvoke(control, EventArgs.Empty));
        }

        /// <summary>Pumps the UI thread until the condition (read on it) holds; false after Timeout.</summary>
        public bool PumpUntil(Func<bool> condition)
        {
            return PhoneHost.PumpUntil(condition, Timeout);
        }

        public void Dispose()
        {
            Wipe();
            _standIn.UseApiSettings();
        }

        /// <summary>
        /// Wipes what the app stored. The prefetcher may still be writing bodies to the cache: it is
        /// stopped, and the wipe tried again while a file written meanwhile is in the way.
        /// </summary>
        public static void Wipe()
        {
            PhoneHost.Run(() => App.Locator.PrefetchService.StopPrefetcher());
            WipeStore();
        }

        /// <summary>
        /// The cache writes its header lists a few seconds after a change, so an ended test's app can
        /// still put a file in the way of the next one's wipe: it is tried again then.
        /// </summary>
        public static void WipeStore()
        {
            for (int attempt = 1; ; attempt++)
            {
                try { PhoneHost.WipeIsolatedStorage(); break; }
                catch (Exception e) when (attempt < 10 && (e is System.IO.IOException || e is System.IO.IsolatedStorage.IsolatedStorageException)) { System.Threading.Thread.Sleep(100); }
            }
        }
    }

    public static class TaskWait
    {
        public static T WaitFor<T>(this Task<T> task, TimeSpan timeout)
        {
            Assert.True(task.Wait(timeout), "timed out");
            return task.Result;
        }
    }
}
