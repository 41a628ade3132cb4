/*
 * Checks the mailbox on MainPage against the account state held by the StandIn fixture. It covers
 * folder unread counts, switching folders through the swipe control, pages of twenty with the next
 * page added on demand, pull-to-refresh, passwords for locked folders, search, and bodies fetched
 * before they are opened. The tests act as a user would, tapping controls or raising the list's
 * events through PhoneHost and AppSession, and they read view model state on the UI thread through
 * Ui. Offline cases switch the static network type and always switch it back, since the tests of a
 * collection share that state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Net.NetworkInformation;
using Telderia.Api.Parameters;
using Telderia.Model;
using Telderia.Stubs.MailServer;
using Telderia.UI;
using Telderia.UI.Converters;
using Telderia.UI.Services;
using Telderia.UI.MessageBoxes;
using Telderia.UI.View.Pages;
using Telderia.UI.ViewModel.MessageBoxes;
using Telderia.UI.ViewModel.Page;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>
    /// The mailbox on MainPage as the phone shows it: folders, a folder's mail by pages, refresh,
    /// locked folders, search and prefetch.
    /// </summary>
    [Collection("stand-in")]
    public class MailListJobsTests
    {
        private readonly StandIn _s;

        public MailListJobsTests(StandIn s) { _s = s; }

        /// <summary>
        /// Reads a value on the UI thread, where the view models and controls live. Every read of
        /// them below goes through this or PhoneHost.Run.
        /// </summary>
        private static T Ui<T>(Func<T> read) => PhoneHost.Run(read);

        [Fact]
        public void TheFoldersShowTheirUnreadCountsAndATappedFolderListsItsMail()
        {
            using (var app = AppSession.Start(_s, "ui-list-folders@alpha.example"))
            {
                var vm = app.ViewModel<MainPageViewModel>();
                // Waits for folder 1 to be listed and for the two mails shown at start, so the
                // counts below are read after loading.
                Assert.True(app.PumpUntil(() => vm.Folders.Any(f => f.Id == "1") && vm.Mails.Count == 2));
                Assert.Equal(1, Ui(() => vm.Folders.Single(f => f.Id == "0").UnreadCount));
                Assert.Equal(2, Ui(() => vm.Folders.Single(f => f.Name == "Work").UnreadCount));
                Assert.Equal(new[] { "Hello there", "Lunch?" }, Ui(() => vm.Mails.Select(m => m.Subject).ToList()));

                // An item's picture (its template's image binding) comes in from the sender's avatar.
                var avatar = Ui(() => (BitmapImage)((IValueConverter)Application.Current.Resources["SenderToAvatarConverter"]).Convert(vm.Mails[0], typeof(ImageSource), null, null));
                var cache = App.Locator.ApiHandlersFabric.CacheHandler;
                // The is pattern fails on a null cache entry, so the wait goes on until the avatar
                // is stored and equals the bytes the image holds.
                Assert.True(app.PumpUntil(() => cache.GetAvatar("ui-list-folders@alpha.example", false) is byte[] picture && picture.SequenceEqual(avatar.Bytes)));

                var page = (MainPage)app.Page;
                // The folders button moves the swipe control to index 1. Picking a folder and
                // tapping the list then moves it on to index 2.
                PhoneHost.Tap(page.FoldersButton);
                Assert.Equal(1, Ui(() => page.SwipeControl.SelectedIndex));
                PhoneHost.Run(() => vm.SelectedFolder = vm.Folders.Single(f => f.Name == "Work"));
                PhoneHost.Tap(page.FoldersList);
                Assert.Equal(2, Ui(() => page.SwipeControl.SelectedIndex));
                // SequenceEqual checks the order as well as the subjects.
                Assert.True(app.PumpUntil(() => vm.Mails.Select(m => m.Subject).SequenceEqual(new[] { "Team notes", "Quarterly plan" })));
            }
        }

        [Fact]
        public void AFolderIsListedTwentyAtATimeAndOfflineFromTheCache()
        {
            using (var app = AppSession.Start(_s, "ui-list-paging@alpha.example"))
            {
                var vm = app.ViewModel<MainPageViewModel>();
                // The first page holds twenty of the folder's twenty-five mails, numbered from 25
                // down.
                Assert.True(app.PumpUntil(() => vm.Mails.Count == 20 && !vm.InProgress));
                Assert.Equal("Page mail 25", Ui(() => vm.Mails[0].Subject));

                // The list scrolled to its end: the next page is added below.
                AppSession.Raise(((MainPage)app.Page).MailList, "LoadNew");
                // The second page adds the last five, so the list ends with mail 01: 20 + 5 = 25.
                Assert.True(app.PumpUntil(() => vm.Mails.Count == 25 && !vm.InProgress));
                Assert.Equal("Page mail 01", Ui(() => vm.Mails[24].Subject));

                // Without a network the folder opens again from what the cache holds.
                NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                // The finally restores Wi-Fi even if a wait below fails.
                try
                {
                    // Running the command for folder 0 again reopens that folder while the network
                    // is off.
                    PhoneHost.Run(() => vm.GetMailsCommand.Execute(vm.Folders.Single(f => f.Id == "0")));
                    // Although the cache holds all twenty-five mails, the reopened folder shows
                    // one page of twenty again, from the top.
                    Assert.True(app.PumpUntil(() => vm.Mails.Count == 20 && !vm.InProgress));
                    Assert.Equal("Page mail 25", Ui(() => vm.Mails[0].Subject));
                }
                finally
                {
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                }
            }
        }

        [Fact]
        public void PullingToRefreshShowsNewMailAndItsCount()
        {
            const string email = "ui-list-refresh@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var vm = app.ViewModel<MainPageViewModel>();
                // One mail is listed before anything arrives.
                Assert.True(app.PumpUntil(() => vm.Mails.Count == 1 && !vm.InProgress));

                // Arrive writes the new mail straight into the account state. The app only lists
                // it once the list asks again.
                Arrive(email, "Breaking news");
                // ReachTop is the event the list raises when pulled at its top, and raising it
                // starts the refresh.
                AppSession.Raise(((MainPage)app.Page).MailList, "ReachTop");

                Assert.True(app.PumpUntil(() => vm.Mails.Count == 2 && vm.Mails[0].Subject == "Breaking news"));
                // Both counts are 1 because the mail listed at start was already read, so only the
                // arrival counts, both in the folder and in the account.
                Assert.Equal(1, Ui(() => vm.Folders.Single(f => f.Id == "0").UnreadCount));
                Assert.Equal(1, Ui(() => vm.CurrentAccount.UnreadCounter));

                // Mail that came while one was read is there on the way back.
                app.TapMail(m => m == vm.Mails[1]);
                Assert.True(app.PumpUntil(() => app.Page is ReadMailPage));
                // This mail arrives while the read page is open and the list is not shown.
                Arrive(email, "Later news");
                PhoneHost.PressBack();
                // Going back brings the newer arrival in without a pull and puts it first.
                Assert.True(app.PumpUntil(() => app.Page is MainPage && vm.Mails.Count == 3 && vm.Mails[0].Subject == "Later news"));
            }
        }

        /// <summary>
        /// Adds an unread mail to folder 0 of the account in the fixture's state, dated now in Unix
        /// seconds, and NewMessageId takes the same date. State needs a result, so the lambda
        /// returns 0.
        /// </summary>
        private void Arrive(string email, string subject)
        {
            _s.State(s =>
            {
                var date = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                s.Account(email).Messages.Add(new Message { Id = s.NewMessageId(date), FolderId = "0", Date = date, From = "ivan@beta.example", To = email, Subject = subject, Text = "x", Unread = true });
                return 0;
            });
        }

        [Fact]
        public void ALockedFolderAsksForItsPasswordUntilTheRightOneIsGiven()
        {
            const string email = "ui-list-locked@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var vm = app.ViewModel<MainPageViewModel>();
                // Vault must be listed before it can be selected.
                Assert.True(app.PumpUntil(() => vm.Folders.Any(f => f.Name == "Vault")));

                PhoneHost.Run(() => vm.SelectedFolder = vm.Folders.Single(f => f.Name == "Vault"));
                // A method group, not a call. Each box() looks up the popup again, so it returns
                // null once the box has closed.
                var box = ReadJobsTests.Shown<LoginToFolderMessageBox>;
                Assert.True(app.PumpUntil(() => box() != null));
                var login = Ui(() => (FolderLoginViewModel)box().DataContext);
                var password = Ui(() => box().passwordBox);
                // The folder list shows the folder's lock (its item template's icon binding).
                Assert.Equal(MultiResImageChooser.FoldersLocked, Ui(() => new FolderIdToImageConverter().Convert(vm.Folders.Single(f => f.Name == "Vault"), null, null, null)));

                // No password: nothing is sent; a wrong one: the box stays, emptied, with the error.
                PhoneHost.PressKey(password, Key.Enter);
                Assert.True(app.PumpUntil(() => login.ShowErrorEmptyPassword));
                PhoneHost.TypeText(password, "guess");
                PhoneHost.PressKey(password, Key.Enter);
                Assert.True(app.PumpUntil(() => login.ShowErrorCredentials));
                Assert.True(Ui(() => string.IsNullOrEmpty(login.Password) && box() != null));

                PhoneHost.TypeText(password, "open sesame");
                PhoneHost.PressKey(password, Key.Enter);
                // The right password lists the folder's mail, closes the box and marks the folder
                // as unlocked.
                Assert.True(app.PumpUntil(() => vm.Mails.Any(m => m.Subject == "Secret recipe")));
                Assert.Null(box());
                Assert.Equal(("Vault", FolderLockStatus.Unlocked), Ui(() => (vm.SelectedFolder.Name, vm.SelectedFolder.LockedStatus)));
            }
        }

        [Fact]
        public void SearchShowsMatchesOutsideSpamByPagesAndClearingItGoesBackToTheFolder()
        {
            using (var app = AppSession.Start(_s, "ui-list-search@alpha.example"))
            {
                var vm = app.ViewModel<MainPageViewModel>();
                // The folder's first page, before any search.
                Assert.True(app.PumpUntil(() => vm.Mails.Count == 20 && !vm.InProgress));

                PhoneHost.Run(() => vm.SearchText = "budget");
                // The search runs from the app bar, with the text set first as the box's binding
                // would set it.
                app.TapAppBar("search");
                Assert.True(app.PumpUntil(() => vm.IsSearchEnabled && vm.Mails.Count == 20 && !vm.InProgress));
                // Twenty-two reports match, and the first page holds twenty of them, numbered from
                // 22 down.
                Assert.Equal("Report 22 on budget", Ui(() => vm.Mails[0].Subject));
                AppSession.Raise(((MainPage)app.Page).MailList, "LoadNew");
                // The next page adds the remaining two: 20 + 2 = 22. The spam folder's matching
                // mail is never among them.
                Assert.True(app.PumpUntil(() => vm.Mails.Count == 22 && !vm.InProgress));
                Assert.DoesNotContain("Cheap budget loans", Ui(() => vm.Mails.Select(m => m.Subject).ToList()));

                // Emptying the text alone ends the search, with no tap, and the folder's first
                // page comes back.
                PhoneHost.Run(() => vm.SearchText = "");
                Assert.True(app.PumpUntil(() => !vm.IsSearchEnabled && vm.Mails.Count == 20 && !vm.InProgress));
                Assert.Equal("Lunch", Ui(() => vm.Mails[0].Subject));
            }
        }

        [Fact]
        public void TheBodiesOfAListedFolderAreFetchedAheadAndOpenOffline()
        {
            const string email = "ui-list-prefetch@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var vm = app.ViewModel<MainPageViewModel>();
                var cache = App.Locator.ApiHandlersFabric.CacheHandler;
                Assert.True(app.PumpUntil(() => vm.Mails.Count == 2));
                var ids = Ui(() => vm.Mails.Select(m => m.Id).ToList());
                // The full body of every listed mail reaches the cache without being opened.
                Assert.True(app.PumpUntil(() => ids.All(id => cache.GetMailFull(new GetMailParameters { MailId = id }) != null)));
                // The other folders the list loaded are queued too: their lists, then their bodies.
                var work = _s.Message(email, "Fetched ahead 3");
                // _s.Message gives the folder id and message id of a mail in another folder, and
                // those ids look it up in the cache. Page 1 is the first page of that folder's
                // cached list.
                Assert.True(app.PumpUntil(() => cache.GetMailHeaderList(new GetMailListParameters { Folder = new Telderia.Model.Folder { Id = work.FolderId }, Page = 1 }).Any(m => m.Id == work.Id)
                    && cache.GetMailFull(new GetMailParameters { MailId = work.Id }) != null));

                NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                try
                {
                    // With the network off, the body of the second mail can only come from the
                    // cache.
                    app.TapMail(m => m == vm.Mails[1]);
                    Assert.True(app.PumpUntil(() => app.Page is ReadMailPage));
                    var read = app.ViewModel<ReadMailPageViewModel>();
                    Assert.True(app.PumpUntil(() => read.SelectedItem.Body == "body one"));
                }
                finally
                {
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                }
            }
        }
    }
}
