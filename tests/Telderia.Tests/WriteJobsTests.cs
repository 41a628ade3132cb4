using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;
using Telderia.Api.Parameters;
using Telderia.Model;
using Telderia.UI;
using Telderia.UI.Localization;
using Telderia.UI.MessageBoxes;
using Telderia.UI.View.Controls;
using Telderia.UI.View.Pages;
using Telderia.UI.ViewModel.Page;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>
    /// Writing mail through the app's pages: compose, reply and forward, attachments and priority,
    /// drafts on the server and offline, and the autosave kept when the app is put away.
    /// </summary>
    [Collection("stand-in")]
    public class WriteJobsTests
    {
        private readonly StandIn _s;

        public WriteJobsTests(StandIn s) { _s = s; }

        /// <summary>
        /// The body a new compose form starts with: the signature wrapped in two "\r" on each side.
        /// The app breaks lines with "\r", and the server's copy shows Environment.NewLine instead
        /// (see the first test).
        /// </summary>
        private static readonly string Sign = "\r\r" + Strings.MailSign + "\r\r";

        /// <summary>The app started with that account, with no toast left open by an earlier start.</summary>
        internal static AppSession Start(StandIn s, string email)
        {
            // AppSession.Start signs the account in and launches the app.
            var app = AppSession.Start(s, email);
            // Popups are copied to a list first, so OpenPopups is not enumerated while each one is
            // closed. The lock matches the other readers of OpenPopups.
            PhoneHost.Run(() => { lock (Popup.OpenPopups) Popup.OpenPopups.ToList().ForEach(p => p.IsOpen = false); });
            return app;
        }

        /// <summary>The compose page once it is shown, and its view model.</summary>
        internal static WriteMailPageViewModel Compose(AppSession app)
        {
            // If the compose page never shows, the failure message lists the pages visited, joined
            // with " -> ".
            Assert.True(app.PumpUntil(() => app.Page is WriteMailPage), string.Join(" -> ", app.Pages));
            return app.ViewModel<WriteMailPageViewModel>();
        }

        /// <summary>The "new" button of the mail list, once it shows the folders: an empty compose form.</summary>
        internal static WriteMailPageViewModel NewMail(AppSession app)
        {
            var list = app.ViewModel<MainPageViewModel>();
            // The app bar "new" is tapped only once the folders are loaded.
            Assert.True(app.PumpUntil(() => list.Folders.Any()));
            app.TapAppBar("new");
            return Compose(app);
        }

        /// <summary>An in-app toast with that title is open.</summary>
        internal static bool Toast(string title)
        {
            // A toast is recognised as an open popup whose StackPanel child holds a TextBlock with
            // exactly that text.
            lock (Popup.OpenPopups)
                return Popup.OpenPopups.Select(p => p.Child).OfType<StackPanel>()
                    .Any(c => c.Children.OfType<TextBlock>().Any(t => t.Text == title));
        }

        [Fact]
        public void ANewMailFromTheListArrivesInTheRecipientsInbox()
        {
            using (var app = Start(_s, "ui-write-new@alpha.example"))
            {
                var vm = NewMail(app);
                // Before any input the body is only the signature block.
                Assert.Equal(Sign, PhoneHost.Run(() => vm.Body));
                PhoneHost.Run(() =>
                {
                    // Recipients are typed in the display-name form; the address in angle brackets
                    // is the one the mail is delivered to.
                    vm.Emails = "\"Tia To\" <ui-write-new-to@alpha.example>";
                    vm.Subject = "Hello & welcome";
                    // The text goes before the signature already in the body.
                    vm.Body = "Line one\rLine two" + vm.Body;
                });
                app.TapAppBar("send");

                // Sending returns to the main page and shows the sent toast.
                Assert.True(app.PumpUntil(() => app.Page is MainPage && Toast(Strings.WriteMail_SentToast_Header)), string.Join(" -> ", app.Pages));
                var got = _s.Message("ui-write-new-to@alpha.example", "Hello & welcome");
                // The server stores the text with each "\r" turned into Environment.NewLine,
                // signature included.
                Assert.Equal(("Line one\rLine two" + Sign).Replace("\r", Environment.NewLine), got.Text);
                Assert.Contains("ui-write-new@alpha.example", got.From);
                // The sender's copy of the mail is kept in folder "500000".
                Assert.Equal("500000", _s.Message("ui-write-new@alpha.example", "Hello & welcome").FolderId);
            }
        }

        /// <summary>Opens that mail of the list on the read page once its body page has reported.</summary>
        internal static ReadMailPageViewModel Read(AppSession app, string subject) => ReadJobsTests.Open(app, subject);

        /// <summary>Taps a button of the open message box of that type.</summary>
        internal static void Answer<T>(AppSession app, Func<T, Button> button) where T : UserControl
        {
            T box = null;
            // The box is assigned inside the condition, so PumpUntil keeps pumping until one box
            // of type T is open. The last one is taken if several are open.
            Assert.True(app.PumpUntil(() => { lock (Popup.OpenPopups) return (box = Popup.OpenPopups.Select(p => p.Child).OfType<T>().LastOrDefault()) != null; }));
            // The button is chosen by the caller's selector, for example the reply, forward, draft
            // or delete button.
            PhoneHost.Click(button(box));
        }

        [Fact]
        public void ReplyAllQuotesTheMailAndCopiesTheOthersButNotTheUser()
        {
            using (var app = Start(_s, "ui-write-reply@alpha.example"))
            {
                var read = Read(app, "Lunch plans");

                // Back on a reply left untouched goes back to the mail, one page.
                app.TapAppBar("reply");
                Answer<ReplyMessageBox>(app, b => b.ReplyButton);
                Compose(app);
                PhoneHost.PressBack();
                Assert.True(app.PumpUntil(() => app.Page is ReadMailPage), string.Join(" -> ", app.Pages));
                // After the read page shows, the app is pumped until idle and the page is checked
                // again, so a second, late back step would be caught.
                PhoneHost.PumpUntilIdle();
                Assert.IsType<ReadMailPage>(app.Page);

                app.TapAppBar("reply");
                // Reply-all fills the To and CC fields from the original mail.
                Answer<ReplyMessageBox>(app, b => b.ReplyAllButton);
                var vm = Compose(app);
                PhoneHost.Run(() =>
                {
                    Assert.Equal("\"Rob From\" <ui-write-reply-from@alpha.example>", vm.Emails);
                    // The original's other To and CC addresses go into CC, joined by ";", and the
                    // user's own address is left out.
                    Assert.Equal("ui-write-reply-cc@alpha.example;\"Tom Two\" <ui-write-reply-to@alpha.example>", vm.EmailsCC);
                    Assert.Equal("Re: Lunch plans", vm.Subject);
                    // The quote ends with a header naming the sender and the original lines
                    // prefixed with "> ".
                    Assert.EndsWith(" from \"Rob From\" <ui-write-reply-from@alpha.example>:\r> Pizza?\r> Or sushi?", vm.Body);
                    vm.Body = "Sushi!" + vm.Body;
                });
                app.TapAppBar("send");
                Assert.True(app.PumpUntil(() => Toast(Strings.WriteMail_SentToast_Header)));
                // Each of the three addresses, sender, To and CC, gets a copy that starts with the
                // new text.
                foreach (var to in new[] { "from", "to", "cc" })
                    Assert.StartsWith("Sushi!", _s.Message("ui-write-reply-" + to + "@alpha.example", "Re: Lunch plans").Text);
                // The original in the user's mailbox is flagged as replied.
                Assert.True(_s.Message("ui-write-reply@alpha.example", "Lunch plans").Replied);
            }
        }

        [Fact]
        public void AForwardCarriesTheOriginalsAttachmentAndMarksIt()
        {
            using (var app = Start(_s, "ui-write-fwd@alpha.example"))
            {
                var read = Read(app, "Agenda file");
                app.TapAppBar("reply");
                Answer<ReplyMessageBox>(app, b => b.ForwardButton);
                var vm = Compose(app);
                PhoneHost.Run(() =>
                {
                    // A forward starts with no recipients.
                    Assert.Equal("", vm.Emails);
                    Assert.Equal("Fwd: Agenda file", vm.Subject);
                    Assert.Contains("\r-------- Forwarded message --------\rFrom: ", vm.Body);
                    Assert.Contains("\rDate: ", vm.Body);
                    Assert.EndsWith("\r> see file", vm.Body);
                    // The original's attachment is added to the form.
                    Assert.Equal("agenda.txt", vm.Attachments.Single().FileName);
                    vm.Emails = "ui-write-fwd-to@alpha.example";
                });
                app.TapAppBar("send");

                Assert.True(app.PumpUntil(() => _s.Message("ui-write-fwd-to@alpha.example", "Fwd: Agenda file") != null));
                // The recipient's attachment holds the same bytes as the original agenda.txt, "1.
                // Lunch" in UTF-8.
                Assert.Equal("1. Lunch", System.Text.Encoding.UTF8.GetString(_s.Message("ui-write-fwd-to@alpha.example", "Fwd: Agenda file").Attachments.Single().Data));
                // The original in the user's mailbox is flagged as forwarded.
                Assert.True(_s.Message("ui-write-fwd@alpha.example", "Agenda file").Forwarded);
            }
        }

        /// <summary>The photo chooser will hand over these bytes.</summary>
        private static void PickPhoto(byte[] photo)
        {
            // Answers are dequeued by the chooser in the order they were queued, one for each tap
            // on "attach".
            lock (PhoneHost.ChooserAnswers) PhoneHost.ChooserAnswers.Enqueue(new PhotoResult(TaskResult.OK) { ChosenPhoto = new MemoryStream(photo) });
        }

        /// <summary>Message boxes shown so far.</summary>
        private static string[] Boxes()
        {
            // Takes a snapshot of the box texts under the same lock that guards
            // PhoneHost.MessageBoxes.
            lock (PhoneHost.MessageBoxes) return PhoneHost.MessageBoxes.Select(b => b.Text).ToArray();
        }

        [Fact]
        public void TwoPhotosOneRemovedAndHighPriorityGoWithTheMail()
        {
            using (var app = Start(_s, "ui-write-attach@alpha.example"))
            {
                var vm = NewMail(app);
                // The two photos differ in their bytes, so the test can tell which one stayed
                // after the removal.
                var photo = new byte[] { 0xff, 0xd8, 0xff, 0xe0, 7, 7 };
                PickPhoto(photo);
                app.TapAppBar("attach");
                PickPhoto(new byte[] { 0xff, 0xd8, 0xff, 0xe0, 9 });
                app.TapAppBar("attach");
                // Photos are added asynchronously, so the test waits for both to be listed before
                // removing one.
                Assert.True(app.PumpUntil(() => vm.AttachmentsViewModel.Count == 2));
                PhoneHost.Run(() =>
                {
                    // The second photo is removed, so only the first one should arrive.
                    vm.AttachmentsViewModel[1].Remove.Execute(null);
                    vm.Emails = "ui-write-attach-to@alpha.example";
                    vm.Subject = "Photo";
                });
                // Priority is tapped once, and the received mail has Priority 1.
                app.TapAppBar("priority");
                app.TapAppBar("send");

                Assert.True(app.PumpUntil(() => Toast(Strings.WriteMail_SentToast_Header)));
                // The send went through without any message box.
                Assert.Empty(Boxes());
                var got = _s.Message("ui-write-attach-to@alpha.example", "Photo");
                Assert.Equal(1, got.Priority);
                Assert.Equal(photo, got.Attachments.Single().Data);
                // The attachment name is generated as "attach-" plus digits plus ".jpg".
                Assert.Matches(@"^attach-\d+\.jpg$", got.Attachments.Single().Name);
            }
        }

        [Fact]
        public void NothingIsSentWithoutARightRecipientOrWithATooBigPhotoOrAnUnconfirmedEmptyText()
        {
            using (var app = Start(_s, "ui-write-check@alpha.example"))
            {
                var vm = NewMail(app);
                // Sets the recipients, taps send and waits until exactly as many boxes are shown
                // as expected. It then compares the full list, which is why each call passes
                // Boxes() plus the one new text.
                void Send(string to, params string[] expected)
                {
                    PhoneHost.Run(() => vm.Emails = to);
                    app.TapAppBar("send");
                    Assert.True(app.PumpUntil(() => Boxes().Length == expected.Length), string.Join(" | ", Boxes()));
                    Assert.Equal(expected, Boxes());
                }

                // The send button is off until there is a recipient.
                Assert.False(PhoneHost.TapAppBar("send"));
                // Both bad entries, "friend@" and "ui-write-check", are reported in one box that
                // quotes the recipient field as typed.
                Send("friend@, ui-write-check", string.Format(Strings.WriteMail_ViewModel_ErrorFewIncorrectAddressMessage, "friend@, ui-write-check"));
                // Once there is a recipient, the send button stays enabled even though the
                // addresses were rejected.
                Assert.True(PhoneHost.Run(() => vm.IsSendButtonEnabled));
                // The queued Cancel answers the empty-text confirmation, so the send stops there.
                lock (PhoneHost.MessageBoxAnswers) PhoneHost.MessageBoxAnswers.Enqueue(MessageBoxResult.Cancel);
                // The body still holds only the signature, so the box shown is the empty-text one.
                Send("ui-write-check@alpha.example", Boxes().Append(Strings.WriteMail_ViewModel_Error_EmptyBodyText).ToArray());

                // The server refuses a local address without a mailbox, and the message names it.
                PhoneHost.Run(() => vm.Body = "Hello?" + vm.Body);
                Send("nobody@alpha.example", Boxes().Append(string.Format(Strings.WriteMail_ViewModel_ErrorIncorrectAddressMessage, "nobody@alpha.example")).ToArray());

                // A photo that would bring the mail to 25 MB stays out.
                PickPhoto(new byte[25 * 1024 * 1024]);
                app.TapAppBar("attach");
                Assert.True(app.PumpUntil(() => Boxes().Last() == Strings.ContactsMessageBox_Error_AttachmentsSize));
                // The box about the size is shown and the form keeps no attachment.
                Assert.Empty(PhoneHost.Run(() => vm.Attachments));

                // With no network the app shows the no-connection box before calling the server.
                // The finally block restores Wireless80211 so the shared static setting does not
                // leak into later tests.
                NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                try
                {
                    Send("ui-write-check@alpha.example", Boxes().Append(Strings.Error_NoConnection).ToArray());
                }
                finally
                {
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                }
                // After every refusal the app stays on the compose page.
                Assert.True(app.Page is WriteMailPage);
                // The account has no messages on the server, so none of the attempts delivered or
                // stored anything.
                Assert.Empty(_s.State(st => st.Account("ui-write-check@alpha.example").Messages));
            }
        }

        /// <summary>Opens the mail of that folder from the list (a draft opens in the editor).</summary>
        internal static void Open(AppSession app, string subject, string folderId = "0")
        {
            var list = app.ViewModel<MainPageViewModel>();
            // Folder "0" is the list shown at start. Any other folder is loaded first through
            // GetMailsCommand before the mail is tapped.
            if (folderId != "0")
            {
                Assert.True(app.PumpUntil(() => list.Folders.Any(f => f.Id == folderId)));
                PhoneHost.Run(() => list.GetMailsCommand.Execute(list.Folders.Single(f => f.Id == folderId)));
            }
            // The mail is matched by both subject and folder, so a sent copy with the same subject
            // is not opened by mistake.
            app.TapMail(m => m.Subject == subject && m.FolderId == folderId);
        }

        /// <summary>
        /// Opens a draft from the Drafts folder and waits until the form shows its text: the form
        /// is told of the text on opening and again when the draft's text has come.
        /// </summary>
        internal static WriteMailPageViewModel OpenDraft(AppSession app, string subject)
        {
            // The compose view model comes from the app's locator, so the handler is attached
            // before the page opens.
            var vm = PhoneHost.Run(() => App.Locator.SendMailPageViewModel);
            int told = 0;
            // The Body change is counted twice, once when the form opens and once when the draft's
            // text arrives. Waiting for the second one keeps the test from reading an empty body.
            PropertyChangedEventHandler count = (o, e) => { if (e.PropertyName == "Body") told++; };
            PhoneHost.Run(() => vm.PropertyChanged += count);
            Open(app, subject, "500001");
            // The draft opens in the same view model instance the handler is attached to.
            Assert.Same(vm, Compose(app));
            Assert.True(app.PumpUntil(() => told == 2));
            // The handler is removed so later openings of the same view model are not counted
            // here.
            PhoneHost.Run(() => vm.PropertyChanged -= count);
            return vm;
        }

        [Fact]
        public void BackOnAChangedMailSavesItAsADraftThatOpensAgainToBeSent()
        {
            using (var app = Start(_s, "ui-write-draft@alpha.example"))
            {
                var vm = NewMail(app);
                PhoneHost.Run(() => { vm.Emails = "ui-write-draft-to@alpha.example"; vm.Subject = "Plan B"; vm.Body = "First idea" + vm.Body; });
                PhoneHost.PressBack();
                // The draft dialog's save button keeps the mail as a draft, and the app returns to
                // the main page with the draft toast.
                Answer<DraftMessageBox>(app, b => b.DraftButton);
                Assert.True(app.PumpUntil(() => app.Page is MainPage && Toast(Strings.WriteMail_DraftToast_Header)));
                var draft = _s.Message("ui-write-draft@alpha.example", "Plan B");
                // A saved draft is stored on the server in folder "500001".
                Assert.Equal("500001", draft.FolderId);
                Assert.StartsWith("First idea", draft.Text);

                vm = OpenDraft(app, "Plan B");
                // Recipients and subject come back from the server draft.
                Assert.Equal(("ui-write-draft-to@alpha.example", "Plan B"), PhoneHost.Run(() => (vm.Emails, vm.Subject)));
                Assert.StartsWith("First idea", PhoneHost.Run(() => vm.Body));

                // Changed and saved again, it opens with what was saved last.
                PhoneHost.Run(() => vm.Body = "Second idea");
                PhoneHost.PressBack();
                Answer<DraftMessageBox>(app, b => b.DraftButton);
                // The test waits until the server's text is the new one, which shows that saving
                // again replaced the draft's text.
                Assert.True(app.PumpUntil(() => app.Page is MainPage && _s.Message("ui-write-draft@alpha.example", "Plan B").Text == "Second idea"));
                vm = OpenDraft(app, "Plan B");
                Assert.Equal("Second idea", PhoneHost.Run(() => vm.Body));
                PhoneHost.Run(() => vm.Body = "Final plan");
                app.TapAppBar("send");

                Assert.True(app.PumpUntil(() => Toast(Strings.WriteMail_SentToast_Header)));
                Assert.Equal("Final plan", _s.Message("ui-write-draft-to@alpha.example", "Plan B").Text);
                // After the send, the sender's message with this subject is in folder "500000", no
                // longer among the drafts.
                Assert.Equal("500000", _s.Message("ui-write-draft@alpha.example", "Plan B").FolderId);
            }
        }

        [Fact]
        public void WithoutNetworkTheDraftStaysOnThePhoneUntilItIsSavedAgain()
        {
            using (var app = Start(_s, "ui-write-offline@alpha.example"))
            {
                // The cache handler is taken before any action, so the test can later check that
                // the offline copy has been removed.
                var cache = PhoneHost.Run(() => App.Locator.ApiHandlersFabric.CacheHandler);
                var vm = NewMail(app);
                PhoneHost.Run(() => { vm.Emails = "ui-write-draft-to@alpha.example"; vm.Subject = "Train plan"; vm.Body = "Written in a tunnel"; });
                NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                try
                {
                    PhoneHost.PressBack();
                    Answer<DraftMessageBox>(app, b => b.DraftButton);
                    // The draft is saved while there is no network; the same draft toast is shown
                    // as for a server save.
                    Assert.True(app.PumpUntil(() => app.Page is MainPage && Toast(Strings.WriteMail_DraftToast_Header)));

                    // Drafts listed from the server meanwhile: the list and the phone's Drafts still hold it.
                    var list = app.ViewModel<MainPageViewModel>();
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                    // With the network back for one listing, Drafts is loaded from the server. The
                    // phone's offline draft is still listed with the server's drafts.
                    PhoneHost.Run(() => list.GetMailsCommand.Execute(list.Folders.Single(f => f.Id == "500001")));
                    Assert.True(app.PumpUntil(() => !list.InProgress));
                    Assert.Contains("Train plan", PhoneHost.Run(() => list.Mails.Select(m => m.Subject).ToList()));
                    // The network is cut again, so the draft opens from the phone's copy.
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                    vm = OpenDraft(app, "Train plan");
                }
                finally
                {
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                }
                // The server never received the offline draft.
                Assert.Null(_s.Message("ui-write-offline@alpha.example", "Train plan"));

                var localId = PhoneHost.Run(() => vm.ActedMail.Id);
                // The offline copy carries a local id ending in "_offline".
                Assert.EndsWith("_offline", localId);
                Assert.Equal("Written in a tunnel", PhoneHost.Run(() => vm.Body));
                // Saving again with the network on sends the draft to the server.
                PhoneHost.Run(() => vm.Body += ", out now");
                PhoneHost.PressBack();
                Answer<DraftMessageBox>(app, b => b.DraftButton);

                Assert.True(app.PumpUntil(() => app.Page is MainPage && _s.Message("ui-write-offline@alpha.example", "Train plan") != null));
                Assert.Equal("Written in a tunnel, out now", _s.Message("ui-write-offline@alpha.example", "Train plan").Text);
                // Once on the server, the offline copy is no longer in the phone's cache under its
                // local id.
                Assert.Null(cache.GetMailFull(new GetMailParameters { MailId = localId }));
                var drafts = app.ViewModel<MainPageViewModel>();
                // The Drafts list shows the server's copy, whose id has no "offline" in it.
                Assert.True(app.PumpUntil(() => !drafts.InProgress && drafts.Mails.Any(m => m.Subject == "Train plan" && !m.Id.Contains("offline"))));
                // Only one entry with this subject is listed, so the local copy and the server
                // copy are not both shown.
                Assert.Single(PhoneHost.Run(() => drafts.Mails.Where(m => m.Subject == "Train plan").ToList()));
            }
        }

        [Fact]
        public void AReplyAndAMailToASenderKeptAsDraftsAreNewDraftsAndTheMailStaysAsItWas()
        {
            const string email = "ui-write-redraft@alpha.example";
            using (var app = Start(_s, email))
            {
                // A reply kept as a draft offline: the mail it answers still reads as it did.
                Read(app, "Dinner plans");
                app.TapAppBar("reply");
                Answer<ReplyMessageBox>(app, b => b.ReplyButton);
                var vm = Compose(app);
                // The reply text goes before the quote already in the body.
                PhoneHost.Run(() => vm.Body = "Tacos!" + vm.Body);
                // The reply is kept as a draft while offline; the finally block restores the
                // network.
                NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                try
                {
                    PhoneHost.PressBack();
                    Answer<DraftMessageBox>(app, b => b.DraftButton);
                    Assert.True(app.PumpUntil(() => app.Page is MainPage && Toast(Strings.WriteMail_DraftToast_Header)));
                    var read = Read(app, "Dinner plans");
                    // Reading the original again shows its body "Pasta?" unchanged by the draft.
                    Assert.Equal("Pasta?", PhoneHost.Run(() => read.SelectedItem.Body));
                }
                finally
                {
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                }

                // Written to its sender from their profile and kept as a draft, it goes to Drafts.
                var body = ReadJobsTests.Body(app);
                PhoneHost.Tap(body.ShowHideButton);
                PhoneHost.Tap(body.FromTexBlock);
                Assert.True(app.PumpUntil(() => app.Page is ProfilePage));
                // Writing from the profile opens a new compose form addressed to that sender.
                PhoneHost.Run(() => app.ViewModel<ProfilePageViewModel>().NavigateToWriteMailPage.Execute(null));
                vm = Compose(app);
                PhoneHost.Run(() => { vm.Subject = "Dinner at mine"; vm.Body = "Come over" + vm.Body; });
                PhoneHost.PressBack();
                Answer<DraftMessageBox>(app, b => b.DraftButton);
                // The "?." handles the time before the server holds the mail; the wait ends when
                // the draft is in folder "500001".
                Assert.True(app.PumpUntil(() => _s.Message(email, "Dinner at mine")?.FolderId == "500001"));
            }
        }

        [Fact]
        public void AComposeLeftWhenThePhonePutsTheAppAwayIsThereAtTheNextStarts()
        {
            using (var app = Start(_s, "ui-write-tomb@alpha.example"))
            {
                var vm = NewMail(app);
                PhoneHost.Run(() => { vm.Emails = "ui-write-draft-to@alpha.example"; vm.Subject = "Half done"; vm.Body = "So far"; });
                // Deactivating the app keeps the half-written form so it can be shown again.
                PhoneHost.Deactivate();

                // Killed and started again, twice: the form comes back each time.
                for (int i = 0; i < 2; i++)
                {
                    // Each restart lands directly on the compose page with the same recipients,
                    // subject and body.
                    app.Restart();
                    vm = Compose(app);
                    Assert.Equal(("ui-write-draft-to@alpha.example", "Half done", "So far"), PhoneHost.Run(() => (vm.Emails, vm.Subject, vm.Body)));
                    PhoneHost.Deactivate();
                }

                // Deleted from the dialog, it is gone for good.
                PhoneHost.PressBack();
                // Back followed by delete in the draft dialog discards the form.
                Answer<DraftMessageBox>(app, b => b.DeleteButton);
                Assert.True(app.PumpUntil(() => !(app.Page is WriteMailPage)));
                // After a restart the app opens on the main page, so the kept form is gone too.
                app.Restart();
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                // Deleting stores nothing on the server.
                Assert.Empty(_s.State(st => st.Account("ui-write-tomb@alpha.example").Messages));
            }
        }
    }
}
