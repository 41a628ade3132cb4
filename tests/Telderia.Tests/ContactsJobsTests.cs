using System;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Net.NetworkInformation;
using Telderia.UI;
using Telderia.UI.Localization;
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

        public ContactsJobsTests(StandIn s) { _s = s; }

        [Fact]
        public void TheComposeOffersServerAndPhoneContactsByPriorityAndThenTheNewRecipients()
        {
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
                    Assert.True(app.PumpUntil(() => vm.EmailItems.Count == 4));
                    var offered = PhoneHost.Run(() => vm.EmailItems.ToList());
                    Assert.Equal(new[] { "Zed Zulu", "Pat Pal", "Amy Adams", "Bea Phone" }, offered.Select(c => c.DisplayName));

                    // Typed letters offer the contacts whose name or address starts with them (the
                    // match shown apart), but not one already in To.
                    var typed = offered.Select(ContactWithFiltration.Create).ToList();
                    typed.ForEach(c => c.FilterValue = "p");
                    Assert.Equal(new[] { "Pat Pal" }, typed.Where(c => c.IsPassFiltration).Select(c => c.Contact.DisplayName));
                    typed.ForEach(c => c.SelectedEmails = "ui-contacts-pal@alpha.example;");
                    Assert.DoesNotContain(typed, c => c.IsPassFiltration);
                    typed.ForEach(c => c.FilterValue = "B");
                    Assert.Equal(("B", "ea Phone", "b", "ea@phone.example"), typed.Where(c => c.IsPassFiltration)
                        .Select(c => (c.HighlightedNickPart, c.OtherNickPart, c.HighlightedEmailPart, c.OtherEmailPart)).Single());

                    PhoneHost.Run(() =>
                    {
                        vm.Emails = "\"Nell New\" <ui-contacts-new@alpha.example>;";
                        vm.Subject = "Hi Nell";
                        vm.Body = "Welcome";
                    });
                    app.TapAppBar("send");
                    // The next mail offers the new recipient.
                    Assert.True(app.PumpUntil(() => app.Page is MainPage));
                    vm = NewMail(app);
                    Assert.True(app.PumpUntil(() => vm.EmailItems.Any(c => c.Email == "ui-contacts-new@alpha.example" && c.DisplayName == "Nell New")));
                }
            }
            finally
            {
                lock (PhoneHost.Contacts) PhoneHost.Contacts.Clear();
            }
        }

        [Fact]
        public void ContactsAvatarsAreFetchedOnlyOnWifiAndCached()
        {
            NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.MobileBroadbandGsm;
            try
            {
                using (var app = Start(_s, "ui-contacts-avatar@alpha.example"))
                {
                    var cache = PhoneHost.Run(() => App.Locator.ApiHandlersFabric.CacheHandler);
                    Assert.True(app.PumpUntil(() => cache.GetContacts().Count() == 2));
                    Assert.All(cache.GetContacts(), c => Assert.Null(c.HasAvatar));
                    Assert.Null(cache.GetAvatar("ui-contacts-pal@alpha.example", false));

                    NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
                    NewMail(app);
                    var probed = new bool?[0];
                    Assert.True(app.PumpUntil(() => (probed = cache.GetContacts().OrderBy(c => c.Email).Select(c => c.HasAvatar).ToArray()).Length == 2 && probed.All(h => h != null)));
                    Assert.Equal(new bool?[] { true, false }, probed);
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
                ReadJobsTests.Open(app, "Hello from Fay");
                // The details show the sender, whose line opens the profile.
                var body = ReadJobsTests.Body(app);
                PhoneHost.Tap(body.ShowHideButton);
                Assert.Equal(Visibility.Visible, PhoneHost.Run(() => body.FromTexBlock.Visibility));
                PhoneHost.Tap(body.FromTexBlock);
                Assert.True(app.PumpUntil(() => app.Page is ProfilePage));

                var profile = app.ViewModel<ProfilePageViewModel>();
                PhoneHost.Run(() =>
                {
                    Assert.Equal("ui-contacts-friend@alpha.example", profile.Contact.Email);
                    Assert.Contains("Fay Friend", profile.Contact.DisplayName);
                    Assert.Equal("https://avt.foto.alpha.example/alpha/ui-contacts-friend/_avatar180", profile.AvatarPath);
                    profile.Copy.Execute(null);
                });
                Assert.Equal("ui-contacts-friend@alpha.example", PhoneHost.ClipboardText);
                Assert.Equal(Strings.Profile_CopyMsgText, PhoneHost.MessageBoxes.Single().Text);

                PhoneHost.Run(() => profile.NavigateToWriteMailPage.Execute(null));
                var vm = Compose(app);
                PhoneHost.Run(() =>
                {
                    Assert.Equal("ui-contacts-friend@alpha.example", vm.Emails);
                    vm.Subject = "Re: hello";
                    vm.Body = "Hi Fay" + vm.Body;
                });
                app.TapAppBar("send");
                Assert.True(app.PumpUntil(() => _s.Message("ui-contacts-friend@alpha.example", "Re: hello") != null));
            }
        }
    }
}
