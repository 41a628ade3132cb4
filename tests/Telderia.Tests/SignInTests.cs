using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorvaTec;
using DorvaTec.AccountProviders;
using Telderia.Api.Callbacks;
using Telderia.Api.Getters;
using Telderia.Api.Handlers;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>Signing in, keeping the session and signing out.</summary>
    [Collection("stand-in")]
    public class SignInTests
    {
        private readonly StandIn _s;

        public SignInTests(StandIn s) { _s = s; }

        [Fact]
        public async Task PasswordLoginGivesTheSessionAndTokensOrSaysWhyNot()
        {
            var client = new LoginWebClient();

            var ok = await Wait.For(client.PasswordLogin("login@alpha.example", "p&ss w+rd=1"));
            Assert.Equal(CallbackResults.Successful, ok.Result);
            Assert.Equal("login@alpha.example", ok.ResultObject.Account);
            Assert.Equal("login@alpha.example", _s.SessionOwner(ok.ResultObject.Tokens.CookieToken));
            var tokens = _s.State(s => s.Account("login@alpha.example").SignTokens);
            Assert.Equal(tokens["Form_Token_Movemsg"], ok.ResultObject.Tokens.SignTokens.Form_Token_Movemsg);
            Assert.Equal(tokens["Form_Sign_Sentmsg"], ok.ResultObject.Tokens.SignTokens.Form_Sign_Sentmsg);

            var wrong = await Wait.For(client.PasswordLogin("login@alpha.example", "p&ss w+rd=2"));
            Assert.Equal(CallbackResults.InvalidLogin, wrong.Result);
            Assert.Null(wrong.ResultObject);

            // The status header wins over the body.
            var blocked = await Wait.For(client.PasswordLogin("blocked@alpha.example", "blocked-pw"));
            Assert.Equal(CallbackResults.Failed, blocked.Result);
            Assert.Equal("803", ((Errors)blocked.Error).Code);
        }

        [Fact]
        public async Task AnExpiredSessionIsRenewedWithThePasswordAndTheCallRetried()
        {
            var account = await _s.SignIn("renew@alpha.example");
            var oldCookie = account.Tokens.CookieToken;
            _s.Server.DropSessions("renew@alpha.example");

            // A JSON call: the list comes back after a new sign-in.
            var list = await Wait.For<MailListCallback>(cb => _s.Api.MailListGetter.GetMailHeaderListAsync(RequestContext.UiMessages,
                new GetMailListParameters { Source = DataSource.ServerOnly, Folder = new Folder { Id = "0" }, Tokens = account.Tokens, UpdateFlds = true, UpdateMsgs = true }, cb));
            Assert.Equal(CallbackResults.Successful, list.Result);
            Assert.Equal("Still here", list.ResultObject.Mails.Single().Subject);
            list.ResultObject.CacheSaveDoneEvent.WaitOne(20000);
            var renewed = _s.Api.AccountService.AccountInfo.Tokens.CookieToken;
            Assert.NotEqual(oldCookie, renewed);
            Assert.Equal("renew@alpha.example", _s.SessionOwner(renewed));

            // A text call signed with Movemsg tokens: the retry carries the new tokens.
            _s.Server.DropSessions("renew@alpha.example");
            var mail = list.ResultObject.Mails.Single();
            var read = await Wait.For<bool>(cb => new MailHandler().MarkMailReadAsync(RequestContext.UiMessages,
                new MarkMailsParameters { Tokens = new Tokens { CookieToken = renewed, SignTokens = account.Tokens.SignTokens }, MarkedMails = new[] { mail } }, cb));
            Assert.Equal(CallbackResults.Successful, read.Result);
            Assert.True(read.ResultObject);
            Assert.False(_s.Message("renew@alpha.example", "Still here").Unread);

            // When the password no longer works the caller gets NoAuth instead of a retry.
            lock (_s.Server.State.Sync) _s.Server.State.Account("renew@alpha.example").Password = "changed";
            _s.Server.DropSessions("renew@alpha.example");
            var denied = await Wait.For<ContactsCallback>(cb => _s.Api.ContactsGetter.GetContactsListAsync(RequestContext.UiAddressbook, account.Tokens, cb));
            Assert.Equal(CallbackResults.NoAuth, denied.Result);
            // The renewal drops the account after reporting; let it finish before another test signs in.
            SpinWait.SpinUntil(() => _s.Api.AccountService.AccountInfo == null, 20000);
        }

        [Fact]
        public async Task AGoogleAccountSignsInWithItsRefreshToken()
        {
            lock (_s.Server.State.Sync) _s.Server.State.Tokens["refresh:kate-refresh"] = "google|kate@gmail.com";

            var result = await Wait.For(new GoogleAccountProvider().Login(new ProfileInfo
            {
                Account = "kate@gmail.com", UserEmail = new UserEmail { Email = "kate@gmail.com" }, GoogleToken = new GoogleToken { RefreshToken = "kate-refresh" }
            }));

            Assert.Equal(CallbackResults.Successful, result.Result);
            Assert.Equal(AccountProviderType.Google, result.ResultObject.AccountAccountProviderType);
            Assert.Equal("kate-refresh", result.ResultObject.Password);
            Assert.Equal("kate@gmail.com", _s.SessionOwner(result.ResultObject.Tokens.CookieToken));
        }

        [Fact]
        public async Task AnUnknownDomainIsCollectedOnceItsServerSettingsAreAccepted()
        {
            var client = new LoginWebClient();
            var unknown = await Wait.For(client.PasswordLogin("me@collected.example", "imap-pw"));
            Assert.Equal("708", ((Errors)unknown.Error).Code);

            Settings Form(string port, string code = null) => new Settings
            {
                Collect = new Collect { Type = "imap", Server = "imap.collected.example", Port = port, Ssl = true },
                Smtp = new Smtp { Server = "smtp.collected.example", Port = "465", Ssl = true },
                User = new User { Email = "me@collected.example", Password = "imap-pw" },
                Code = code
            };
            var bad = await Wait.For(client.SendDomainSettings(Form("99999")));
            Assert.Equal(CallbackResults.Failed, bad.Result);
            Assert.Equal("collectPort \n", ((Errors)bad.Error).ErrorBody);

            // Repeated failures ask for the captcha, whose answer lets the settings through.
            await Wait.For(client.SendDomainSettings(Form("99999")));
            await Wait.For(client.SendDomainSettings(Form("99999")));
            var limited = await Wait.For(client.SendDomainSettings(Form("993")));
            Assert.Equal("429", ((Errors)limited.Error).Code);
            var image = await Wait.For(client.GetCaptchaImageAsync());
            Assert.Equal(CallbackResults.Successful, image.Result);
            Assert.Equal(0x89, image.ResultObject[0]);
            var accepted = await Wait.For(client.SendDomainSettings(Form("993", _s.State(s => s.SwaCaptchaAnswer))));
            Assert.Equal(CallbackResults.Successful, accepted.Result);
            Assert.Null(accepted.Error);

            var login = await Wait.For(new OtherAccountProvider().Login(new ProfileInfo { Account = "me@collected.example", Password = "imap-pw" }));
            Assert.Equal(CallbackResults.Successful, login.Result);
        }

        [Fact]
        public async Task LogoutEndsTheSession()
        {
            var account = await _s.SignIn("logout@alpha.example");

            var result = await Wait.For<bool>(cb => _s.Api.LogoutSender.Logout(RequestContext.UiSettings, account, cb));

            Assert.True(result.ResultObject);
            Assert.False(_s.State(s => s.Sessions.ContainsKey(account.Tokens.CookieToken)));
        }

        [Fact]
        public async Task TheExternalViewerGetsAOneTimeSignInLink()
        {
            var account = await _s.SignIn("ext@alpha.example");

            var link = await Wait.For<ExternalTokenCallback>(cb => _s.Api.ExternalTokenGetter.GetExternalTokenAsync(RequestContext.UiMessage, new ExternalTokenParameters { AccountInfo = account }, cb));
            Assert.Equal(CallbackResults.Successful, link.Result);
            Assert.StartsWith("https://aj-https.webmail.example/cgi-bin/sso?t=", link.ResultObject.RedirectUri);
            var token = link.ResultObject.RedirectUri.Split("t=")[1];
            Assert.Equal("ext@alpha.example", _s.State(s => s.Tokens["sso:" + token]));

            account.Password = "wrong";
            var refused = await Wait.For<ExternalTokenCallback>(cb => _s.Api.ExternalTokenGetter.GetExternalTokenAsync(RequestContext.UiMessage, new ExternalTokenParameters { AccountInfo = account }, cb));
            Assert.Equal(CallbackResults.Failed, refused.Result);
        }
    }
}
