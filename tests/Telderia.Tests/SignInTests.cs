using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DorvaTec;
using Telderia.Api;
using Telderia.Api.Callbacks;
using Telderia.Api.Handlers;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Api.Senders;
using Telderia.Model;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>Branches of signing in and of the session that no job test reaches.</summary>
    [Collection("stand-in")]
    public class SignInTests
    {
        private readonly StandIn _s;

        public SignInTests(StandIn s) { _s = s; }

        [Fact]
        public async Task ABlockedAccountIsRefusedByTheStatusHeaderWhateverTheBodySays()
        {
            // Wait.For turns the client's callback into an awaitable result that holds Result and
            // Error.
            var blocked = await Wait.For(new LoginWebClient().PasswordLogin("blocked@alpha.example", "blocked-pw"));

            Assert.Equal(CallbackResults.Failed, blocked.Result);
            // The test expects code "803" in the Errors object.
            Assert.Equal("803", ((Errors)blocked.Error).Code);
        }

        [Fact]
        public async Task ACallSignedWithFormTokensIsRetriedWithTheRenewedOnes()
        {
            // SignIn returns account info whose Tokens are used for the calls below.
            var account = await _s.SignIn("renew@alpha.example");
            var mail = new Mail { Id = _s.Message("renew@alpha.example", "Still here").Id };
            // Dropping the account's sessions on the server makes the tokens from SignIn stale, so
            // the first movemsg call is refused.
            _s.Server.DropSessions("renew@alpha.example");
            var sent = new ConcurrentQueue<string>();
            // Every request the server receives is queued here until Log is set back to null.
            _s.Server.Log = sent.Enqueue;

            var read = await Wait.For<bool>(cb => new MailHandler().MarkMailReadAsync(RequestContext.UiMessages,
                new MarkMailsParameters { Tokens = account.Tokens, MarkedMails = new[] { mail } }, cb));

            // The log hook is cleared before the assertions so that a failing assert does not
            // leave it recording for the next test.
            _s.Server.Log = null;
            Assert.Equal(CallbackResults.Successful, read.Result);
            // The retry carries the new sign tokens only.
            var retry = sent.Last(u => u.Contains("/cgi-bin/movemsg"));
            // Exactly one form_token parameter shows that the renewed tokens replaced the old ones
            // instead of being added next to them.
            Assert.Single(Regex.Matches(retry, "form_token="));
            Assert.True(read.ResultObject);
            // The message's Unread flag is read again from the server, which proves the retried
            // call took effect.
            Assert.False(_s.Message("renew@alpha.example", "Still here").Unread);
            // The cookie now held by the Api's AccountService maps to this account, so the renewal
            // also stored the new session.
            Assert.Equal("renew@alpha.example", _s.SessionOwner(_s.Api.AccountService.AccountInfo.Tokens.CookieToken));
        }

        [Fact]
        public async Task AnErrorStatusFromTheTokenHostGivesNoLoginUri()
        {
            // A refresh token is set so that GetAuthUri goes to the token host.
            var info = new ProfileInfo { Account = "ui-acct-oauth@gmail.com", GoogleToken = new GoogleToken { RefreshToken = "r" } };

            // The path does not exist on the token host, so the host answers with an error status.
            var uri = await Wait.For(new LoginWebClient().GetAuthUri("https://aj.postbox.example/no-such-path", info,
                OAuth2AccountProvider.ClientId, OAuth2AccountProvider.ClientSecret, new List<string>(), OAuth2AccountProvider.RedirectUrl));

            // An error status gives no URI at all, so the result is null.
            Assert.Null(uri);
        }

        [Fact]
        public async Task AnAttachmentUploadRetriedAfterARenewalStillGoesWithTheMail()
        {
            // Signed in and then cut off, so the send hits a refused session and renews before the
            // upload goes.
            var account = await _s.SignIn("renew@alpha.example");
            _s.Server.DropSessions("renew@alpha.example");
            // IsNeedUploadFwd marks the attachment for upload as part of the send.
            var mail = new Mail
            {
                To = "ext@alpha.example", Subject = "Renewed upload",
                Attachments = new List<Attach> { new Attach { FileName = "a.jpg", Data = new byte[] { 1, 2 }, IsNeedUploadFwd = true } }
            };

            var sent = await Wait.For<string>(cb => new MailSender().SendMailAsync(RequestContext.UiCreate,
                new SendMailParameters { Action = SendType.New, Tokens = account.Tokens, Mail = mail }, cb));

            Assert.Equal(CallbackResults.Successful, sent.Result);
            // The recipient's copy holds exactly the two uploaded bytes, so the upload done after
            // the renewal was attached to this mail.
            Assert.Equal(new byte[] { 1, 2 }, _s.Message("ext@alpha.example", "Renewed upload").Attachments.Single().Data);
        }

        [Fact]
        public async Task ACallStillRefusedAfterARenewalEndsAsNotSignedIn()
        {
            // The session is dropped, and the stubbed renewal below hands back the session
            // "unknown", so every retry is refused again.
            var account = await _s.SignIn("renew@alpha.example");
            _s.Server.DropSessions("renew@alpha.example");
            var renewals = 0;
            // Renewals that succeed with a session the service doesn't know; the third gives up.
            WebClientFabric.RenewAuth = (context, onSuccess, onFail, onError) => { if (++renewals < 3) onSuccess("unknown", account.Tokens.SignTokens); else onFail(); };
            // RenewAuth is a static hook, so this try/finally makes sure UseApiSettings runs even
            // if an assertion throws.
            try
            {
                var read = await Wait.For<bool>(cb => new MailHandler().MarkMailReadAsync(RequestContext.UiMessages,
                    new MarkMailsParameters { Tokens = account.Tokens, MarkedMails = new[] { new Mail { Id = "1" } } }, cb));

                // A call refused again after one renewal ends as NoAuth.
                Assert.Equal(CallbackResults.NoAuth, read.Result);
                // Although the stub would succeed twice, only one renewal is tried, so a call
                // refused after a renewal is not retried in a loop.
                Assert.Equal(1, renewals);
            }
            finally
            {
                _s.UseApiSettings();
            }
        }

        [Fact]
        public async Task TheExternalViewerIsRefusedALinkWithAWrongPassword()
        {
            // The sign-in is real, and only the password on the local account info is wrong.
            var account = await _s.SignIn("ext@alpha.example");
            account.Password = "wrong";

            // The external token is requested with that account info, so the wrong password
            // reaches the server.
            var refused = await Wait.For<ExternalTokenCallback>(cb => _s.Api.ExternalTokenGetter.GetExternalTokenAsync(RequestContext.UiMessage, new ExternalTokenParameters { AccountInfo = account }, cb));

            Assert.Equal(CallbackResults.Failed, refused.Result);
            // No "sso:" token on the server has this email as its value, so a refused request
            // leaves no single sign-on token behind.
            Assert.DoesNotContain("ext@alpha.example", _s.State(s => s.Tokens.Where(t => t.Key.StartsWith("sso:")).Select(t => t.Value).ToList()));
        }
    }
}
