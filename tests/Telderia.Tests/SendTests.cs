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
    /// <summary>Writing mail, signing up and push subscriptions.</summary>
    [Collection("stand-in")]
    public class SendTests
    {
        private readonly StandIn _s;

        public SendTests(StandIn s) { _s = s; }

        private static Task<CallbackResult<string>> Send(SendMailParameters p)
            => Wait.For<string>(cb => new MailSender().SendMailAsync(RequestContext.UiCreate, p, cb));

        [Fact]
        public async Task AReplyWithAPhotoArrivesInTheLocalInboxAndMarksTheOriginal()
        {
            var account = await _s.SignIn("send@alpha.example");
            var question = _s.Message("send@alpha.example", "Question");
            var photo = new byte[] { 0xff, 0xd8, 0xff, 0xe0, 1, 2, 3 };

            var sent = await Send(new SendMailParameters
            {
                Action = SendType.Reply, ActedMail = new Mail { Id = question.Id, FolderId = "0" }, Tokens = account.Tokens,
                Mail = new Mail
                {
                    To = "\"Rita Rcpt\" <rcpt@beta.example>;", Subject = "Re: Question", Let_Body = "Yes & no.\r\n> Q?", Priority = 1,
                    Attachments = new List<Attach> { new Attach { FileName = "pic.jpg", Data = photo, IsNeedUploadFwd = true } }
                }
            });

            Assert.Equal(CallbackResults.Successful, sent.Result);
            var got = _s.Message("rcpt@beta.example", "Re: Question");
            Assert.Equal("0", got.FolderId);
            Assert.True(got.Unread);
            Assert.Equal("Yes & no.\r\n> Q?", got.Text);
            Assert.Contains("send@alpha.example", got.From);
            Assert.Equal(1, got.Priority);
            Assert.Equal("pic.jpg", got.Attachments.Single().Name);
            Assert.Equal(photo, got.Attachments.Single().Data);
            Assert.Equal("500000", _s.Message("send@alpha.example", "Re: Question").FolderId);
            Assert.True(question.Replied);

            // An address of a local domain with no mailbox is refused, and the text names it.
            var refused = await Send(new SendMailParameters
            {
                Action = SendType.New, Tokens = account.Tokens, Mail = new Mail { To = "nobody@alpha.example", Subject = "Lost", Let_Body = "x" }
            });
            Assert.Equal(CallbackResults.ServerError, refused.Result);
            Assert.Contains("nobody@alpha.example", refused.ResultObject);
            Assert.Null(_s.Message("send@alpha.example", "Lost"));
        }

        [Fact]
        public async Task AForwardCarriesOnlyTheAttachmentsNotRemoved()
        {
            var account = await _s.SignIn("send@alpha.example");
            var original = _s.Message("send@alpha.example", "Two files");

            var sent = await Send(new SendMailParameters
            {
                Action = SendType.Forward, ActedMail = new Mail { Id = original.Id, FolderId = "0" }, Tokens = account.Tokens,
                IndexesAttachToRemove = new List<int> { 0 },
                Mail = new Mail
                {
                    To = "rcpt@beta.example", Subject = "Fwd: Two files", Let_Body = "fyi",
                    Attachments = new List<Attach> { new Attach { FileName = "one.txt" }, new Attach { FileName = "two.txt" } }
                }
            });

            Assert.Equal(CallbackResults.Successful, sent.Result);
            var got = _s.Message("rcpt@beta.example", "Fwd: Two files");
            Assert.Equal("two.txt", got.Attachments.Single().Name);
            Assert.Equal("second", Encoding.UTF8.GetString(got.Attachments.Single().Data));
            Assert.True(original.Forwarded);
        }

        [Fact]
        public async Task ADraftIsSavedUpdatedInPlaceAndSent()
        {
            var account = await _s.SignIn("draft@alpha.example");
            SendMailParameters Draft(SendType action, Mail acted, string body) => new SendMailParameters
            {
                Action = action, ActedMail = acted, Tokens = account.Tokens, Mail = new Mail { To = "rcpt@beta.example", Subject = "Plan", Let_Body = body }
            };

            var offline = new Mail { Id = "1700000000offline" };
            Assert.Equal(CallbackResults.Successful, (await Send(Draft(SendType.Draft, offline, "v1"))).Result);
            Assert.Equal("1700000000", offline.Id);
            var draft = _s.Message("draft@alpha.example", "Plan");
            Assert.Equal("500001", draft.FolderId);

            var saved = new Mail { Id = draft.Id, FolderId = "500001" };
            Assert.Equal(CallbackResults.Successful, (await Send(Draft(SendType.Draft, saved, "v2"))).Result);
            Assert.Equal(draft.Id, _s.Message("draft@alpha.example", "Plan").Id);
            Assert.Equal("v2", draft.Text);

            Assert.Equal(CallbackResults.Successful, (await Send(Draft(SendType.Edit, saved, "v2"))).Result);
            Assert.Equal("500000", _s.Message("draft@alpha.example", "Plan").FolderId);
            Assert.Equal("v2", _s.Message("rcpt@beta.example", "Plan").Text);
        }

        [Fact]
        public async Task SigningUpWithTheCaptchaAnswerMakesAnAccountThatCanSignIn()
        {
            var getter = new CaptchaGetter();
            Task<CallbackResult<CaptchaTokens>> Captcha() => Wait.For<CaptchaTokens>(cb => getter.GetCaptchaInfoAsync(RequestContext.UiReg, cb));
            var captcha = (await Captcha()).ResultObject;
            var image = await Wait.For<byte[]>(cb => getter.GetCaptchaImageAsync(RequestContext.UiReg, cb, captcha.ImageLink.ToString()));
            Assert.Equal(_s.State(s => s.Captchas[captcha.ImageId].Image), image.ResultObject);
            SignUpParameters Form(CaptchaTokens c) => new SignUpParameters
            {
                Tokens = c, Captcha = _s.State(s => s.Captchas[c.ImageId].Answer), UserName = "newbie", Domain = "alpha.example",
                Password = "new pw&1", SecretQuestion = "Pet?", SecretAnswer = "Cat & dog", FirstName = "Nora", LastName = "Newbie",
                Birthday = new DateTime(1990, 5, 17), IsMaleGender = false
            };

            var made = await Wait.For<string>(cb => new SignUpSender().SingUpSendAsync(RequestContext.UiReg, Form(captcha), cb));

            Assert.Equal(CallbackResults.Successful, made.Result);
            var a = _s.State(s => s.Account("newbie@alpha.example"));
            Assert.Equal(("Nora", "2", "Cat & dog", new DateTime(1990, 5, 17)), (a.FirstName, a.Sex, a.Answer, a.Birthday.Value));
            Assert.Equal(CallbackResults.Successful, (await Wait.For(new LoginWebClient().PasswordLogin("newbie@alpha.example", "new pw&1"))).Result);

            var fresh = (await Captcha()).ResultObject;
            var again = await Wait.For<string>(cb => new SignUpSender().SingUpSendAsync(RequestContext.UiReg, Form(fresh), cb));
            Assert.Equal(CallbackResults.Failed, again.Result);
            Assert.Equal("Name is taken", again.ResultObject);
        }

        [Fact]
        public async Task PushIsSubscribedWithALiveSessionAndUnsubscribed()
        {
            var account = await _s.SignIn("push@alpha.example");
            var push = _s.Api.PushNotificationSubscriber;
            PushParameters For(AccountInfo a) => new PushParameters
            {
                AccountInfo = a, ChannelUri = new Uri("https://channel.push.example/ch/42"), AppVersion = "2.1",
                Preference = new PreferenceInfo { AccountName = a.Account, IsNotificationEnabled = true, NotificationFrom = new DateTime(2000, 1, 1, 9, 0, 0), NotificationTill = new DateTime(2000, 1, 1, 22, 0, 0) }
            };
            Task<CallbackResult<List<PushParameters>>> Subscribe(AccountInfo a) => Wait.For<List<PushParameters>>(cb => push.SubscribeToPush(RequestContext.UiMessages, new List<PushParameters> { For(a) }, cb));
            List<PushSubscription> Subscriptions() => _s.State(s => s.PushSubscriptions.Where(p => p.Account == "push@alpha.example").ToList());

            var stale = new AccountInfo { Account = account.Account, Tokens = new Tokens { CookieToken = "expired" } };
            Assert.Equal(CallbackResults.ServerError, (await Subscribe(stale)).Result);
            Assert.Equal(CallbackResults.Successful, (await Subscribe(account)).Result);
            var sub = Subscriptions().Single();
            Assert.Equal(("https://channel.push.example/ch/42", account.Tokens.CookieToken), (sub.Token, sub.Mpop));
            Assert.Equal("09:00-22:00", (string)sub.Settings["capabilities"]["can_mail"]["PushDeliveryTimeRange"]);

            Assert.Equal(CallbackResults.Successful, (await Wait.For<List<PushParameters>>(cb => push.UnsubscribeFromPush(RequestContext.UiMessages, For(account), cb))).Result);
            Assert.Empty(Subscriptions());

            await Subscribe(account);
            var byEmail = await Wait.For<string>(cb => push.UnsubscribeByEmail(RequestContext.Internal, "push@alpha.example", cb));
            Assert.Equal("removed 1", byEmail.ResultObject);
            Assert.Empty(Subscriptions());
        }
    }
}
