using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DorvaTec;
using Telderia.Api.Getters;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Api.Senders;
using Telderia.Model;
using Telderia.Stubs.MailServer;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>Error paths of sign-up, push subscriptions and logging out that no job test reaches.</summary>
    [Collection("stand-in")]
    public class SendTests
    {
        private readonly StandIn _s;

        public SendTests(StandIn s) { _s = s; }

        [Fact]
        public async Task SigningUpWithATakenNameIsRefusedWithTheReason()
        {
            var getter = new CaptchaGetter();
            // The captcha is fetched first and its answer is read from the server state by image
            // id, so the form passes the captcha check and only the name can cause the refusal.
            var captcha = (await Wait.For<CaptchaTokens>(cb => getter.GetCaptchaInfoAsync(RequestContext.UiReg, cb))).ResultObject;
            var form = new SignUpParameters
            {
                Tokens = captcha, Captcha = _s.State(s => s.Captchas[captcha.ImageId].Answer), UserName = "search", Domain = "alpha.example",
                Password = "new pw&1", SecretQuestion = "Pet?", SecretAnswer = "Cat", FirstName = "Nora", LastName = "Newbie",
                Birthday = new DateTime(1990, 5, 17), IsMaleGender = false
            };

            var again = await Wait.For<string>(cb => new SignUpSender().SingUpSendAsync(RequestContext.UiReg, form, cb));

            Assert.Equal(CallbackResults.Failed, again.Result);
            Assert.Equal("Name is taken", again.ResultObject);
        }

        [Fact]
        public async Task PushIsRefusedForAnEndedSession()
        {
            var preference = new PreferenceInfo { AccountName = "push@alpha.example", IsNotificationEnabled = true };
            // The cookie token belongs to no live session, so the subscribe request for this
            // account is answered as a server error.
            var stale = new PushParameters
            {
                AccountInfo = new AccountInfo { Account = "push@alpha.example", Tokens = new Tokens { CookieToken = "expired" } },
                ChannelUri = new Uri("https://channel.push.example/ch/42"), AppVersion = "2.1", Preference = preference
            };

            var result = await Wait.For<List<PushParameters>>(cb => _s.Api.PushNotificationSubscriber.SubscribeToPush(RequestContext.UiMessages, new List<PushParameters> { stale }, cb));

            Assert.Equal(CallbackResults.ServerError, result.Result);
            // A refused subscribe stores no record, partial or whole, for the account in the
            // server's push subscriptions.
            Assert.Empty(_s.State(s => s.PushSubscriptions.FindAll(p => p.Account == "push@alpha.example")));
        }

        [Fact]
        public async Task AnUnsubscribeTheServiceRefusesIsAServerError()
        {
            // With an empty email the service answers "account is required", and that text arrives
            // as the ServerError payload.
            var refused = await Wait.For<string>(cb => _s.Api.PushNotificationSubscriber.UnsubscribeByEmail(RequestContext.Internal, "", cb));

            Assert.Equal(CallbackResults.ServerError, refused.Result);
            Assert.Equal("account is required", refused.ResultObject);
        }

        [Fact]
        public async Task LoggingOutNoCookiesAnswersAtOnceThatNoneFailed()
        {
            var failed = new TaskCompletionSource<List<string>>();

            // SetResult is the callback itself, so the task completes with whatever list of failed
            // cookies the sender reports; for an empty input that list is null.
            _s.Api.LogoutSender.DeleteCookies(RequestContext.Internal, new List<string>(), failed.SetResult);

            Assert.Null(await Wait.For(failed.Task));
        }
    }
}
