/*
 * Drives the running app through PhoneHost against the account state held by the StandIn fixture,
 * and checks how contacts reach the user. The compose form merges the server's address book with
 * the phone's and suggests entries as an address is typed. Avatars for those contacts are fetched
 * only on Wi-Fi. A sender's profile, reached from a read mail or from the contacts page, copies
 * the address, opens a new mail to it or searches the mailbox for it. Static PhoneHost state, such
 * as the phone contacts and the network type, is restored in finally blocks because every test of
 * the collection shares it.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Net.NetworkInformation;
using Telderia.Model;
using Telderia.UI;
using Telderia.UI.Localization;
using Telderia.UI.View.Controls;
using Telderia.UI.View.Pages;
using Telderia.UI.ViewModel;
using Telderia.UI.ViewModel.Page;
using Xunit;
using static Telderia.Tests.WriteJobsTests;
using PhoneContact = Microsoft.Phone.UserData.Contact;

namespace Telderia.Tests
{
    /// <summary>
    /// Contacts as the compose form offers them (server and phone address books), their avatars,
    /// and a sender's profile page.
    /// </summary>
    [Collection("stand-in")]
    public class ContactsJobsTests
    {
        private readonly StandIn _s;

        /// <summary>
        /// The fixture is shared by every test class of the collection. Each test starts its own
        /// account address, so the data one test changes is not read by another.
        /// </summary>
        public ContactsJobsTests(StandIn s) { _s = s; }

        [Fact]
        public void TheComposeOffersServerAndPhoneContactsByPriorityAndThenTheNewRecipients()
        {
            // One phone contact shares its address with a server contact and one is new. The
            // merged list therefore holds four entries rather than five, and for the shared
            // address the server's display name is the one offered. The list is changed only under
            // its lock, both here and in the final clear.
            lock (PhoneHost.Contacts)
            {
                PhoneHost.Contacts.Add(new PhoneContact("Pat on the phone", "ui-contacts-pal@alpha.example"));
                PhoneHost.Contacts.Add(new PhoneContact("Bea Phone", "bea@phone.example"));
            }
            try
            {
                using (var app = Start(_s, "ui-contacts-list@alpha.example"))
                {
                    var vm = NewMail(app);
                    // Four is the merged count. Waiting for exactly that count keeps the asserts
                    // below from reading a list that is still being filled.
                    Assert.True(app.PumpUntil(() => vm.EmailItems.Count == 4));
                    // ToList copies the list on the UI thread, so this order is kept for the
                    // offline comparison at the end even after the live list changes.
                    var offered = PhoneHost.Run(() => vm.EmailItems.ToList());
                    // Server contacts come first, in their priority order rather than
                    // alphabetically, and phone-only contacts follow them.
                    Assert.Equal(new[] { "Zed Zulu", "Pat Pal", "Amy Adams", "Bea Phone" }, offered.Select(c => c.DisplayName));

                    // The To box offers, as an address is typed, the contacts whose name or address
                    // starts with it (the match shown apart), but not one already in To; its
                    // ItemsSource binding to EmailItems is done here.
                    var box = ((WriteMailPage)app.Page).toEmailBox;
                    PhoneHost.Run(() => box.ItemsSource = vm.EmailItems);
                    // Reads the suggestions the box shows at this moment. Each row's DataContext
                    // is the contact with its match split out.
                    ContactWithFiltration[] Offered() => PhoneHost.Run(() => box.Suggestions.Items.Cast<ContactWithFiltrationView>().Select(r => (ContactWithFiltration)r.DataContext).ToArray());
                    // Matching ignores case and looks only at the start. A lowercase p finds the
                    // name starting with P, while the phone contact whose second word starts with
                    // P is not offered.
                    PhoneHost.TypeText(box, "p");
                    Assert.Equal(new[] { "Pat Pal" }, Offered().Select(c => c.Contact.DisplayName));
                    // Picking a suggestion replaces the typed fragment with the quoted name and
                    // the address, ended by a semicolon.
                    PhoneHost.Run(() => box.Suggestions.SelectedItem = box.Suggestions.Items[0]);
                    Assert.Equal("\"Pat Pal\" <ui-contacts-pal@alpha.example>;", PhoneHost.Run(() => box.Text));
                    // Only the text after the last semicolon is matched. The one contact it fits
                    // is already in To, so nothing is offered.
                    PhoneHost.TypeText(box, "\"Pat Pal\" <ui-contacts-pal@alpha.example>; p");
                    Assert.Empty(Offered());
                    PhoneHost.TypeText(box, "\"Pat Pal\" <ui-contacts-pal@alpha.example>; B");
                    // The highlighted parts keep the contact's own case and are as long as the
                    // typed fragment. A one-letter B splits the name after its first letter and
                    // the address after its lowercase b.
                    Assert.Equal(("B", "ea Phone", "b", "ea@phone.example"), Offered()
                        .Select(c => (c.HighlightedNickPart, c.OtherNickPart, c.HighlightedEmailPart, c.OtherEmailPart)).Single());
                    PhoneHost.Run(() => box.Suggestions.SelectedItem = box.Suggestions.Items[0]);
                    // The space typed before the fragment is replaced too, so the second entry
                    // follows the first semicolon directly.
                    Assert.Equal("\"Pat Pal\" <ui-contacts-pal@alpha.example>;\"Bea Phone\" <bea@phone.example>;", PhoneHost.Run(() => box.Text));

                    // The box's binding to Emails is done here, with one more address typed.
                    PhoneHost.Run(() =>
                    {
                        // The new recipient is typed in the same quoted form, and the next mail
                        // offers it under that name.
                        vm.Emails = box.Text + "\"Nell New\" <ui-contacts-new@alpha.example>;";
                        vm.Subject = "Hi Nell";
                        vm.Body = "Welcome";
                    });
                    app.TapAppBar("send");
                    // The picked contact gets the mail; the next mail offers the new recipient.
                    Assert.True(app.PumpUntil(() => app.Page is MainPage && _s.Message("ui-contacts-pal@alpha.example", "Hi Nell") != null));
                    vm = NewMail(app);
                    // The new address must come with the display name it was typed with, not as a
                    // bare address.
                    Assert.True(app.PumpUntil(() => vm.EmailItems.Any(c => c.Email == "ui-contacts-new@alpha.example" && c.DisplayName == "Nell New")));

                    // A day on and with no network, the app still holds them once the next mail
                    // has asked for them.
                    PhoneHost.PressBack();
                    // The compose page is left before the account info is changed, so the next
                    // mail starts a fresh view model.
                    Assert.True(app.PumpUntil(() => app.Page is MainPage));
                    var accounts = App.Locator.ApiHandlersFabric.AccountService;
                    // AccountInfo is read, changed and assigned back as a whole, which moves the
                    // last address-book update a day into the past.
                    PhoneHost.Run(() => { var a = accounts.AccountInfo; a.LastABUpdate = DateTime.Now.AddDays(-1); accounts.AccountInfo = a; });
                    // The current list instance is kept so that the wait below can tell when the
                    // new mail has set a list of its own.
                    var shown = PhoneHost.Run(() => vm.EmailItems);
                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
                    try
                    {
                        vm = NewMail(app);
                        // The != compares references. It turns true once the new view model holds
                        // a different list, whatever that list contains.
                        Assert.True(app.PumpUntil(() => vm.EmailItems != shown));
                        // Lets the offline reload finish before ContactsByPriority is read.
                        PhoneHost.PumpUntilIdle();
                        // The recipient added by the send ranks after the four contacts first
                        // offered, so Take(4) compares just those names, in the same order.
                        Assert.Equal(offered.Select(c => c.DisplayName), PhoneHost.Run(() => App.Locator.ContactsViewModel.ContactsByPriority.Select(c => c.DisplayName).Take(4).ToList()));
                    }
                    finally
                    {
                        // Wi-Fi is restored because the network type is static and the later tests
                        // of the collection expect it.
                        NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                    }
                }
            }
            finally
            {
                // Clears the phone contacts even when an assert fails, so the next test starts
                // with an empty phone address book.
                lock (PhoneHost.Contacts) PhoneHost.Contacts.Clear();
            }
        }

        [Fact]
        public void ContactsAvatarsAreFetchedOnlyOnWifiAndCached()
        {
            // Mobile broadband is set before the app starts, so from its first sync onward no
            // avatar should be fetched.
            NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.MobileBroadbandGsm;
            try
            {
                using (var app = Start(_s, "ui-contacts-avatar@alpha.example"))
                {
                    var cache = PhoneHost.Run(() => App.Locator.ApiHandlersFabric.CacheHandler);
                    // Two server contacts reach the cache. A null HasAvatar is the state before
                    // any probe, as the true and false values set after the switch to Wi-Fi show.
                    Assert.True(app.PumpUntil(() => cache.GetContacts().Count() == 2));
                    Assert.All(cache.GetContacts(), c => Assert.Null(c.HasAvatar));
                    Assert.Null(cache.GetAvatar("ui-contacts-pal@alpha.example", false));

                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                    // Opening a new mail on Wi-Fi starts the fetch. Its view model is not needed
                    // here.
                    NewMail(app);
                    var probed = new bool?[0];
                    // The lambda stores each read in probed so the last one can be asserted, and
                    // ordering by Email fixes the order. The wait ends only when both contacts
                    // have been probed, each to true or false.
                    Assert.True(app.PumpUntil(() => (probed = cache.GetContacts().OrderBy(c => c.Email).Select(c => c.HasAvatar).ToArray()).Length == 2 && probed.All(h => h != null)));
                    // One contact has a picture on the server and one has none. The one without a
                    // picture is recorded as false rather than left null.
                    Assert.Equal(new bool?[] { true, false }, probed);
                    // The stored bytes start with the PNG signature, so the picture itself was
                    // saved and not only the flag.
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, cache.GetAvatar("ui-contacts-pal@alpha.example", false).Take(4));
                }
            }
            finally
            {
                NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
            }
        }

        [Fact]
        public void ASendersProfileShowsThemCopiesTheAddressAndWritesToThem()
        {
            using (var app = Start(_s, "ui-contacts-profile@alpha.example"))
            {
                // Open and Body are the ReadJobsTests helpers, reused here to reach the sender's
                // line on the read page.
                ReadJobsTests.Open(app, "Hello from Fay");
                // The details show the sender, whose line opens the profile.
                var body = ReadJobsTests.Body(app);
                // The sender's line is hidden until the details are shown, so it cannot be tapped
                // before this.
                PhoneHost.Tap(body.ShowHideButton);
                Assert.Equal(Visibility.Visible, PhoneHost.Run(() => body.FromTexBlock.Visibility));
                PhoneHost.Tap(body.FromTexBlock);
                Assert.True(app.PumpUntil(() => app.Page is ProfilePage));

                var profile = app.ViewModel<ProfilePageViewModel>();
                PhoneHost.Run(() =>
                {
                    Assert.Equal("ui-contacts-friend@alpha.example", profile.Contact.Email);
                    Assert.Contains("Fay Friend", profile.Contact.DisplayName);
                    // The expected avatar path carries the address's local part and the first
                    // label of its domain.
                    Assert.Equal("https://avt.foto.alpha.example/alpha/ui-contacts-friend/_avatar180", profile.AvatarPath);
                    profile.Copy.Execute(null);
                });
                Assert.Equal("ui-contacts-friend@alpha.example", PhoneHost.ClipboardText);
                // Single also checks that copying showed exactly one message box.
                Assert.Equal(Strings.Profile_CopyMsgText, PhoneHost.MessageBoxes.Single().Text);

                PhoneHost.Run(() => profile.NavigateToWriteMailPage.Execute(null));
                // Compose comes from WriteJobsTests through using static and gives the view model
                // of the compose page that opened.
                var vm = Compose(app);
                PhoneHost.Run(() =>
                {
                    // To holds the bare address, without the display name.
                    Assert.Equal("ui-contacts-friend@alpha.example", vm.Emails);
                    vm.Subject = "Re: hello";
                    // The typed text is put before whatever body the form opened with, and that
                    // body is kept.
                    vm.Body = "Hi Fay" + vm.Body;
                });
                app.TapAppBar("send");
                Assert.True(app.PumpUntil(() => _s.Message("ui-contacts-friend@alpha.example", "Re: hello") != null));
            }
        }

        [Fact]
        public void TheMenusContactsOpenAProfileWhoseAllLettersListsTheMailOfThatAddress()
        {
            using (var app = Start(_s, "ui-contacts-page@alpha.example"))
            {
                var contacts = PhoneHost.Run(() => App.Locator.ContactsViewModel);
                // The contacts must be loaded before the page opens, or the list bound below would
                // be given a null or empty source.
                Assert.True(app.PumpUntil(() => contacts.Contacts != null && contacts.Contacts.Count == 2));
                app.TapAppBar("contacts");
                Assert.True(app.PumpUntil(() => app.Page is ContactsPage));
                // The list's ItemsSource binding is done here; a tap selects the contact.
                var list = ((ContactsPage)app.Page).ContactsList;
                PhoneHost.Run(() => list.ItemsSource = app.ViewModel<ContactsViewModel>().Contacts);
                // The order asserted is the order the page shows, so selecting index 1 picks the
                // second contact.
                Assert.Equal(new[] { "Amy Adams", "Gus Green" }, PhoneHost.Run(() => list.Items.Cast<Contact>().Select(c => c.DisplayName).ToArray()));
                // Setting SelectedItem acts as the tap would, and the page answers the selection
                // by opening the profile.
                PhoneHost.Run(() => list.SelectedItem = list.Items[1]);
                Assert.True(app.PumpUntil(() => app.Page is ProfilePage));
                var profile = app.ViewModel<ProfilePageViewModel>();
                Assert.Equal("gus@outside.example", PhoneHost.Run(() => profile.Contact.Email));

                // "all letters" (its button's Command binding, run here): the mail list searches for the address.
                PhoneHost.Run(() => profile.GetAllLetters.Execute(null));
                // The search starts from the profile without a query typed on MainPage.
                Assert.True(app.PumpUntil(() => app.Page is MainPage));
                var main = app.ViewModel<MainPageViewModel>();
                // IsSearchEnabled shows that the list now holds search results rather than a
                // folder. The count waits for both mails: one sent by the address and one sent to
                // it.
                Assert.True(app.PumpUntil(() => main.IsSearchEnabled && !main.InProgress && main.Mails.Count == 2));
                // The subjects are sorted before comparing because the search's own order is not
                // what is tested.
                Assert.Equal(new[] { "From Gus", "To Gus" }, PhoneHost.Run(() => main.Mails.Select(m => m.Subject).OrderBy(x => x).ToArray()));
            }
        }
    }
}
