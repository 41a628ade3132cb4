/*
 * Opens mails on ReadMailPage against the account state held by the StandIn fixture. Each test
 * checks what the page shows as well as what the server state then holds. Open is the entry point
 * for every test here and for other test classes: it taps the mail, binds the pivot and body
 * control by hand, and plays the page script's first report, so a caller gets a page that has
 * finished loading. BackToList, Shown, Toast and Pick read or drive the list and popups after an
 * action, on the UI thread or under the popup list's lock. PhoneHost hooks that a test sets are
 * reset in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Phone.Tasks;
using Telderia.UI;
using Telderia.UI.Localization;
using Telderia.UI.MessageBoxes;
using Telderia.UI.View.Controls;
using Telderia.UI.View.Pages;
using Telderia.UI.ViewModel.MessageBoxes;
using Telderia.UI.ViewModel.Page;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>
    /// A mail opened from the list on ReadMailPage, and what is done to it there: its body, links and
    /// pictures, its attachments, and marking, flagging, moving, deleting and reporting it.
    /// </summary>
    [Collection("stand-in")]
    public class ReadJobsTests
    {
        private readonly StandIn _s;

        public ReadJobsTests(StandIn s) { _s = s; }

        /// <summary>
        /// Reads a value on the UI thread through PhoneHost.Run.
        /// </summary>
        private static T Ui<T>(Func<T> read) => PhoneHost.Run(read);

        /// <summary>
        /// Taps the mail in the list shown and waits until the read page shows its body in the browser.
        /// The test does the bindings (the pivot's ItemsSource and SelectedItem, its body control's Body)
        /// and, as the page's script does once loaded, reports the page's layout.
        /// </summary>
        internal static ReadMailPageViewModel Open(AppSession app, string subject)
        {
            app.TapMail(m => m.Subject == subject);
            Assert.True(app.PumpUntil(() => app.Page is ReadMailPage), "read page");
            var read = app.ViewModel<ReadMailPageViewModel>();
            // The subject check guards against a page still showing another mail. The body must
            // have arrived before the control below is given it.
            Assert.True(app.PumpUntil(() => read.SelectedItem.Subject == subject && read.SelectedItem.Body != null), "body");
            var body = PhoneHost.Run(() =>
            {
                var pivot = ((ReadMailPage)app.Page).MailPivot;
                // ItemsSource is set first so that SelectedItem is one of the pivot's items. The
                // pivot's Content is then the body control for that item.
                pivot.ItemsSource = read.Mails;
                pivot.SelectedItem = read.SelectedItem;
                var control = (ReadMailProxyControl)pivot.Content;
                control.Body = read.SelectedItem.Body;
                return control;
            });
            // The page counts as ready once the browser's HTML holds the body inside its body
            // element.
            Assert.True(app.PumpUntil(() => Page(body).Contains("<body>" + read.SelectedItem.Body + "</body>")), "page");
            // The scroll message is the JSON the page's script sends. The wait after it checks
            // that IsLoading has dropped.
            PhoneHost.BrowserNotify(body.WebBrowserControl, "{\"type\":\"scroll\",\"scrollTop\":\"0\"}");
            Assert.True(app.PumpUntil(() => !read.IsLoading), "reported");
            return read;
        }

        /// <summary>The read page's body control.</summary>
        internal static ReadMailProxyControl Body(AppSession app) => Ui(() => (ReadMailProxyControl)((ReadMailPage)app.Page).MailPivot.Content);

        /// <summary>The HTML the body control's browser was given.</summary>
        private static string Page(ReadMailProxyControl body) => body.WebBrowserControl.SaveToString();

        /// <summary>Waits for the mail list and shows the folder with that id.</summary>
        private static MainPageViewModel BackToList(AppSession app, string folderId = null)
        {
            // Taken from App.Locator before the wait. The caller uses it once MainPage is shown.
            var main = App.Locator.MainPageViewModel;
            Assert.True(app.PumpUntil(() => app.Page is MainPage), "main page");
            // With no folder id, the folder already shown is kept.
            if (folderId != null)
                PhoneHost.Run(() => main.SelectedFolder = main.Folders.Single(f => f.Id == folderId));
            return main;
        }

        /// <summary>The open popup showing a T (a message box, a toast), or null; toasts open from any thread.</summary>
        internal static T Shown<T>() where T : class
        {
            // Returns the first match, so when two popups have the same type, only the first is
            // seen.
            lock (Popup.OpenPopups) return Popup.OpenPopups.Select(p => p.Child).OfType<T>().FirstOrDefault();
        }

        private static string Toast()
        {
            // A toast is a StackPanel popup of TextBlocks, and their texts are joined with spaces.
            // With no toast open the result is empty, so a Contains check fails and the wait goes
            // on.
            lock (Popup.OpenPopups)
                return string.Join(" ", Popup.OpenPopups.Select(p => p.Child).OfType<StackPanel>().SelectMany(c => c.Children.OfType<TextBlock>()).Select(t => t.Text));
        }

        /// <summary>
        /// The null-conditional gives null rather than throwing once the message no longer exists
        /// on the server.
        /// </summary>
        private string Folder(string email, string subject) => _s.Message(email, subject)?.FolderId;

        [Fact]
        public void AMailOpensWithItsBodyBecomesReadAndPagesLinksAndMailtoWork()
        {
            const string email = "ui-read-open@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var read = Open(app, "Second");
                Assert.Contains("the news", Ui(() => read.SelectedItem.Body));
                // To_From shows only the sender's display name, while the CC line holds the quoted
                // name with the address.
                Assert.Equal("Olga Brown", Ui(() => read.SelectedItem.To_From));
                Assert.Equal(new[] { "\"Ivan Petrov\" <ivan@beta.example>" }, Ui(() => read.SelectedItem.EmailsCC));
                // Opening the mail is enough to mark it read on the server and drop the inbox's
                // unread count to 0.
                Assert.True(app.PumpUntil(() => !_s.Message(email, "Second").Unread));
                Assert.Equal(0, Ui(() => App.Locator.MainPageViewModel.Folders.Single(f => f.Id == "0").UnreadCount));

                // Next goes to the older mail, Prev back.
                PhoneHost.Run(() => read.Next.Execute(null));
                // Next moves to the older mail and loads its body. At the oldest mail it stays
                // put, as the second Next shows.
                Assert.True(app.PumpUntil(() => read.SelectedItem.Subject == "First" && read.SelectedItem.Body == "one"), "next");
                PhoneHost.Run(() => read.Next.Execute(null));
                Assert.Equal("First", Ui(() => read.SelectedItem.Subject));
                PhoneHost.Run(() => read.Prev.Execute(null));
                Assert.True(app.PumpUntil(() => read.SelectedItem.Subject == "Second"), "prev");

                // In the body's page, whose script reports to the control and answers it: a web link opens
                // the browser, a mailto link (reported by the script) the editor.
                var body = Body(app);
                // The page's HTML carries its script: the scroll and cmd: messages it sends, the
                // mailto handling, and the functions the control calls.
                Assert.All(new[] { "\"scroll\"", "\"cmd:\"", "mailto:", "function SetPicture", "function GetYOffset" }, part => Assert.Contains(part, Ui(() => Page(body))));
                // Navigating to a web address is handed to the phone's browser task rather than
                // shown in the body.
                PhoneHost.Run(() => body.WebBrowserControl.Navigate(new Uri("http://news.example/today")));
                Assert.True(app.PumpUntil(() => PhoneHost.Launched.OfType<WebBrowserTask>().Any(t => t.Uri.ToString() == "http://news.example/today")));
                // The query is percent-decoded into the fields. %3A and %20 give the colon and
                // spaces of the subject, and %40 gives the at sign of the CC.
                PhoneHost.BrowserNotify(body.WebBrowserControl, "mailto:olga@alpha.example?subject=Re%3A%20news%20type&cc=ivan%40beta.example&body=Count%20me%20in");
                Assert.True(app.PumpUntil(() => app.Page is WriteMailPage));
                var write = app.ViewModel<WriteMailPageViewModel>();
                Assert.Equal("olga@alpha.example", Ui(() => write.Emails));
                Assert.Equal("Re: news type", Ui(() => write.Subject));
                Assert.Equal("ivan@beta.example", Ui(() => write.EmailsCC));
                // The given body comes first, followed by a line break and whatever the editor
                // adds after it.
                Assert.StartsWith("Count me in\r", Ui(() => write.Body));
            }
        }

        [Fact]
        public void APictureInTheBodyIsDownloadedAndHandedToThePage()
        {
            const string email = "ui-read-inline@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                Open(app, "Picture inside");
                var body = Body(app);
                // The first img src in the page, which is what the script sends back when it asks
                // for the picture.
                var src = Regex.Match(Ui(() => Page(body)), "<img src=\"([^\"]+)\"").Groups[1].Value;
                var shown = new List<string[]>();
                // Catches the control's script calls. SetPicture calls are recorded under a lock
                // because the wait below reads the same list, and every call is answered with an
                // empty string.
                PhoneHost.ScriptHandler = (browser, name, args) =>
                {
                    if (name == "SetPicture") lock (shown) shown.Add(args);
                    return "";
                };
                try
                {
                    // What the page's script asks for the first picture.
                    PhoneHost.BrowserNotify(body.WebBrowserControl, "cmd:img0|" + src);
                    // The request's img0 is the id the answer must carry back, and src follows the
                    // bar.
                    Assert.True(app.PumpUntil(() => { lock (shown) return shown.Count == 1; }));
                    var png = _s.Message(email, "Picture inside").Attachments.Single().Data;
                    // The answer carries the id, the MIME type and the downloaded bytes in Base64,
                    // equal to the mail's only attachment.
                    Assert.Equal(new[] { "img0", "image/png", Convert.ToBase64String(png) }, shown[0]);
                }
                finally
                {
                    // Removing the handler keeps later tests from having their script calls
                    // swallowed.
                    PhoneHost.ScriptHandler = null;
                }
            }
        }

        [Fact]
        public void AttachmentsOpenByTheirKind()
        {
            const string email = "ui-read-attach@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var read = Open(app, "Four files");
                // The attachments are keyed by file name, so ToDictionary would throw if two files
                // in the mail shared a name.
                var files = Ui(() => read.SelectedItem.Attachments.ToDictionary(a => a.Attach.FileName));
                // The picture gets its preview on its own once the mail opens.
                Assert.True(app.PumpUntil(() => files["photo.png"].HasPreview), "preview");

                // A document opens in the browser, signed in; an archive cannot be opened; a song plays.
                PhoneHost.Run(() => files["report.pdf"].Open.Execute(null));
                Assert.True(app.PumpUntil(() => PhoneHost.Launched.OfType<WebBrowserTask>().Any()), "browser");
                // The link is unescaped before the check because its query is percent-encoded, and
                // it must point at the attachment's part id.
                var link = Uri.UnescapeDataString(PhoneHost.Launched.OfType<WebBrowserTask>().Single().Uri.ToString());
                Assert.Contains("/cgi-bin/getattach?id=" + files["report.pdf"].Attach.PartID, link);
                PhoneHost.Run(() => files["archive.zip"].Open.Execute(null));
                // A zip has no viewer, so only a message box answers it.
                Assert.True(app.PumpUntil(() => PhoneHost.MessageBoxes.Any(b => b.Text == Strings.Attach_MessageBox_UnknownType_Text)), "unknown");
                PhoneHost.Run(() => files["song.mp3"].Open.Execute(null));
                Assert.True(app.PumpUntil(() => PhoneHost.Launched.OfType<MediaPlayerLauncher>().Any()), "player");

                // A picture opens in the image browser, where it can be saved to the phone.
                PhoneHost.Run(() => files["photo.png"].Open.Execute(null));
                // Saving writes the exact server bytes under the attachment's name and confirms
                // with a message box.
                Assert.True(app.PumpUntil(() => app.Page is ImageBrowserPage), "image page");
                var browser = app.ViewModel<ImageBrowserPageViewModel>();
                Assert.True(app.PumpUntil(() => browser.Attach.Image != null), "image");
                app.TapAppBar("save");
                // The photo is the mail's first attachment on the server.
                var png = _s.Message(email, "Four files").Attachments.First().Data;
                Assert.Equal(png, PhoneHost.SavedPictures.Single(p => p.Name == "photo.png").Data);
                Assert.Equal(Strings.ImageBrowse_MsgText_Saved, PhoneHost.MessageBoxes.Last().Text);

                // While the phone is tethered to the desktop the library refuses, and says so.
                PhoneHost.MediaLibraryBusy = true;
                // While MediaLibraryBusy is set the save fails, and the last message box says why.
                try
                {
                    app.TapAppBar("save");
                    Assert.Equal(Strings.ImageBrowse_MsgText_ZuneConnected, PhoneHost.MessageBoxes.Last().Text);
                }
                finally
                {
                    PhoneHost.MediaLibraryBusy = false;
                }

                // Turned on to a mail's next picture, a GIF, which nothing fetches beforehand (the
                // flip view's SelectedItem binding, done here), the image browser downloads it and
                // keeps it in the cache.
                PhoneHost.PressBack();
                // Two Back presses leave the image browser and then the read page.
                PhoneHost.PressBack();
                read = Open(app, "Two pictures");
                var photos = Ui(() => read.SelectedItem.Attachments.ToList());
                PhoneHost.Run(() => photos[0].Open.Execute(null));
                // browser is reassigned inside the wait, so it ends up as the new page's view
                // model, opened on the first picture.
                Assert.True(app.PumpUntil(() => app.Page is ImageBrowserPage && (browser = app.ViewModel<ImageBrowserPageViewModel>()).Attach == photos[0]), "second image page");
                // Moves to Attachs[1] as the flip view's selection would.
                PhoneHost.Run(() => browser.Attach = browser.Attachs[1]);
                // The second picture's Image is only filled by this turn, since nothing fetched it
                // before.
                Assert.True(app.PumpUntil(() => photos[1].Image != null), "next image");
                var cached = Ui(() => App.Locator.ApiHandlersFabric.CacheHandler.GetFile(photos[1].Attach));
                // cached?.Data turns a missing cache entry into a null that fails the equality
                // check instead of throwing.
                Assert.Equal(_s.Message(email, "Two pictures").Attachments[1].Data, cached?.Data);
            }
        }

        [Fact]
        public void AnOpenedMailCanBeMarkedUnreadAgain()
        {
            const string email = "ui-read-marks@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var read = Open(app, "Mark me");
                // Opening the mail first marks it read on the server.
                Assert.True(app.PumpUntil(() => !_s.Message(email, "Mark me").Unread));

                var body = Body(app);
                PhoneHost.Run(() => body.ReadButton.Command = read.SelectedItem.ChangeRead); // the button's Command binding
                // The click toggles it back: unread on the server, unread in the list, and one
                // unread in folder 0.
                PhoneHost.Click(body.ReadButton);
                Assert.True(app.PumpUntil(() => _s.Message(email, "Mark me").Unread));
                var main = App.Locator.MainPageViewModel;
                Assert.False(Ui(() => main.Mails.Single().IsRead));
                Assert.Equal(1, Ui(() => main.Folders.Single(f => f.Id == "0").UnreadCount));
            }
        }

        [Fact]
        public void FlagsGoToTheServerAndAFlagTheServerRefusesIsTakenBack()
        {
            const string email = "ui-read-flags@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var read = Open(app, "Flag me");
                var body = Body(app);
                PhoneHost.Run(() => body.FlagButton.Command = read.SelectedItem.ChangeFlag); // the button's Command binding
                PhoneHost.Click(body.FlagButton);
                // Each click toggles the flag, and the server state follows.
                Assert.True(app.PumpUntil(() => _s.Message(email, "Flag me").Flagged), "flagged");
                PhoneHost.Click(body.FlagButton);
                Assert.True(app.PumpUntil(() => !_s.Message(email, "Flag me").Flagged), "unflagged");

                // Deleted elsewhere meanwhile: the server refuses, and the flag shown goes back.
                _s.State(s => s.Account(email).Messages.RemoveAll(m => m.Subject == "Flag me"));
                PhoneHost.Click(body.FlagButton);
                // The flag is shown at once, before the server answers. When the server refuses,
                // the flag is cleared again.
                Assert.True(app.PumpUntil(() => read.SelectedItem.IsFlagged), "shown at once");
                Assert.True(app.PumpUntil(() => !read.SelectedItem.IsFlagged), "taken back");
            }
        }

        [Fact]
        public void AMailIsMovedToAFolderPickedAndIntoALockedOneWithItsPassword()
        {
            const string email = "ui-read-move@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var read = Open(app, "File me");
                app.TapAppBar("move");
                // The picked folder, named Work in this account, has id 1 on the server.
                Pick(app, "Work");
                Assert.True(app.PumpUntil(() => Folder(email, "File me") == "1"), "moved");
                var main = BackToList(app);
                // The toast names the folder the mail went to.
                Assert.True(app.PumpUntil(() => Toast().Contains("Work")), "toast");
                Assert.True(app.PumpUntil(() => main.Mails.All(m => m.Subject != "File me")), "gone from the list");

                read = Open(app, "Hide me");
                app.TapAppBar("move");
                Pick(app, "Vault");
                // A locked target asks for its password before the move goes through.
                Assert.True(app.PumpUntil(() => Shown<LoginToFolderMessageBox>() != null), "password box");
                var box = Ui(() => Shown<LoginToFolderMessageBox>());
                PhoneHost.TypeText(box.passwordBox, "open sesame");
                PhoneHost.PressKey(box.passwordBox, Key.Enter);
                // After the password the mail lands in folder 2, the one named Vault here.
                Assert.True(app.PumpUntil(() => Folder(email, "Hide me") == "2"), "moved in");
            }
        }

        /// <summary>Picks the folder in the move dialog's list (bound to the mailbox's folders).</summary>
        private static void Pick(AppSession app, string folder)
        {
            Assert.True(app.PumpUntil(() => Shown<FoldersMessageBox>() != null), "folder picker");
            PhoneHost.Run(() =>
            {
                var box = Shown<FoldersMessageBox>();
                var folders = App.Locator.MainPageViewModel.Folders;
                // ItemsSource is set before SelectedItem so the picked folder is one of the list's
                // items. Setting the selection is what makes the pick.
                box.FoldersList.ItemsSource = folders;
                box.FoldersList.SelectedItem = folders.Single(f => f.Name == folder);
            });
        }

        [Fact]
        public void DeletingAsksFirstMovesToTheBinAndFromTheBinDeletesForGood()
        {
            const string email = "ui-read-delete@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var read = Open(app, "Delete me");
                // The queued Cancel answers the first confirmation, so the mail stays in folder 0.
                PhoneHost.MessageBoxAnswers.Enqueue(MessageBoxResult.Cancel);
                app.TapAppBar("delete");
                Assert.True(app.PumpUntil(() => PhoneHost.MessageBoxes.Count == 1));
                Assert.Equal("Delete this message?", PhoneHost.MessageBoxes[0].Text);
                Assert.Equal("0", Folder(email, "Delete me"));

                // The answer queue is now empty and the second delete goes through, to folder
                // 500002.
                app.TapAppBar("delete");
                Assert.True(app.PumpUntil(() => Folder(email, "Delete me") == "500002"), "in the bin");
                // The mail is opened again from that folder's list.
                BackToList(app, "500002");
                Assert.True(app.PumpUntil(() => Toast().Contains("Message moved to Trash")), "toast");

                read = Open(app, "Delete me");
                app.TapAppBar("delete");
                // From there the delete removes the mail from the server altogether, after a
                // confirmation worded for a permanent delete.
                Assert.True(app.PumpUntil(() => _s.Message(email, "Delete me") == null), "gone");
                Assert.Equal("Delete this message permanently?", PhoneHost.MessageBoxes.Last().Text);
            }
        }

        [Fact]
        public void SpamIsReportedAndCanBeTakenBackFromTheSpamFolder()
        {
            const string email = "ui-read-spam@alpha.example";
            using (var app = AppSession.Start(_s, email))
            {
                var read = Open(app, "You won");
                // A mail outside spam offers spam and not "not spam". In the spam folder it is the
                // other way round.
                Assert.True(Ui(() => read.IsSpamVisible && !read.IsNotSpamVisible));
                app.TapAppBar("spam");
                Assert.True(app.PumpUntil(() => Folder(email, "You won") == "950"), "in spam");
                // Reporting also adds the sender to the account's spam senders, and taking the
                // report back removes them again.
                Assert.True(_s.State(s => s.Account(email).SpamSenders.Contains("win@spam.example")));

                BackToList(app, "950");
                read = Open(app, "You won");
                Assert.True(Ui(() => !read.IsSpamVisible && read.IsNotSpamVisible));
                app.TapAppBar("not spam");
                Assert.True(app.PumpUntil(() => Folder(email, "You won") == "0"), "back in the inbox");
                Assert.False(_s.State(s => s.Account(email).SpamSenders.Contains("win@spam.example")));
            }
        }
    }
}
