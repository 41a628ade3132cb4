using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Telderia.Api.Callbacks;
using Telderia.Api.Getters;
using Telderia.Api.Handlers;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Api.Senders;
using Telderia.Model;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>Reading the mailbox: lists, locked folders, mails, attachments, search, contacts, and changing it.</summary>
    [Collection("stand-in")]
    public class MailTests
    {
        private readonly StandIn _s;

        public MailTests(StandIn s) { _s = s; }

        private Task<CallbackResult<MailListCallback>> List(AccountInfo account, Folder folder, DataSource source = DataSource.ServerOnly)
            => Wait.For<MailListCallback>(cb => _s.Api.MailListGetter.GetMailHeaderListAsync(RequestContext.UiMessages,
                new GetMailListParameters { Source = source, Folder = folder, Tokens = account.Tokens, UpdateFlds = true, UpdateMsgs = true }, cb), source == DataSource.CacheOnly);

        private Task<CallbackResult<GetMailCallback>> Read(AccountInfo account, string id, bool avoidCache = true)
            => Wait.For<GetMailCallback>(cb => _s.Api.MailGetter.GetMailAsync(RequestContext.UiMessage,
                new GetMailParameters { MailId = id, Tokens = account.Tokens }, new CacheParameters { IsAvoidCache = avoidCache }, cb), !avoidCache);

        [Fact]
        public async Task TheListComesDecodedNewestFirstAndIsCached()
        {
            var account = await _s.SignIn("list@alpha.example");

            var result = await List(account, new Folder { Id = "0", Name = "Inbox" });

            Assert.Equal(CallbackResults.Successful, result.Result);
            Assert.True(result.ResultObject.CacheSaveDoneEvent.WaitOne(20000));
            var mails = result.ResultObject.Mails;
            Assert.Equal(new[] { "Photos & notes: 1+1=2", "Older" }, mails.Select(m => m.Subject));
            var top = mails[0];
            Assert.Equal("Olga Brown", top.To_From);
            Assert.Equal("\"Olga Brown\" <olga@alpha.example>", top.FromFull);
            Assert.Equal("\"Ivan Petrov\" <ivan@beta.example>", top.CC);
            Assert.True(!top.IsRead && top.IsFlagged && top.IsHiPriority && top.IsWithAttaches);
            Assert.True(mails[1].IsRead && !mails[1].IsFlagged);
            Assert.Equal(2, result.ResultObject.TotalUnread);
            var folders = result.ResultObject.Folders;
            Assert.Equal("Work & Play", folders.Single(f => f.Id == "1").Name);
            Assert.Equal(1, folders.Single(f => f.Id == "2").Locked);
            Assert.Equal(2, folders.Single(f => f.Id == "0").NumberMails);

            var cached = await List(account, new Folder { Id = "0" }, DataSource.CacheOnly);
            Assert.Equal(mails.Select(m => m.Id), cached.ResultObject.Mails.Select(m => m.Id));
            Assert.Equal(folders.Select(f => f.Id), cached.ResultObject.Folders.Select(f => f.Id));
        }

        [Fact]
        public async Task ALockedFolderOpensWithItsPasswordUntilLoggedOut()
        {
            var account = await _s.SignIn("list@alpha.example");
            var secret = _s.Message("list@alpha.example", "Secret plan").Id;
            var folder = new Folder { Id = "2", Name = "Private" };

            var locked = await List(account, folder);
            Assert.Equal(CallbackResults.Successful, locked.Result);
            Assert.Empty(locked.ResultObject.Mails);
            Assert.Equal(FolderLockStatus.Locked, folder.LockedStatus);
            Assert.Equal("Private", locked.ResultObject.Folders.Single().Name);
            Assert.Equal(1, (await Read(account, secret)).ResultObject.Mail.IsSecure);

            Task<CallbackResult<FolderLoginCallback>> Unlock(string password) => Wait.For<FolderLoginCallback>(cb =>
                new FolderLoginGetter().FolderLoginAsync(RequestContext.UiFolders, new FolderLoginParameters { Folder = folder, Tokens = account.Tokens, Password = password }, cb));
            Assert.False((await Unlock("4 2")).ResultObject.Result);
            Assert.True((await Unlock("4 2+")).ResultObject.Result);

            var open = await List(account, folder);
            Assert.True(open.ResultObject.CacheSaveDoneEvent.WaitOne(20000));
            Assert.Equal("Secret plan", open.ResultObject.Mails.Single().Subject);
            Assert.Equal("Don't tell Ivan", (await Read(account, secret)).ResultObject.Mail.Let_Body_Converted);

            var logout = await Wait.For<bool>(cb => _s.Api.LogoutSender.LogoutFromLockFolder(RequestContext.UiFolders, account, "2", cb));
            Assert.True(logout.ResultObject);
            Assert.Empty((await List(account, folder)).ResultObject.Mails);
        }

        [Fact]
        public async Task AMailIsReadDecodedWithItsHeaderAndThenServedFromTheCache()
        {
            var account = await _s.SignIn("read@alpha.example");
            var id = _s.Message("read@alpha.example", "Photos & notes").Id;

            var result = await Read(account, id);

            Assert.Equal(CallbackResults.Successful, result.Result);
            var mail = result.ResultObject.Mail;
            Assert.Equal("Photos & notes", mail.Subject);
            Assert.Equal("\"Olga Brown\" <olga@alpha.example>", mail.FromFull);
            Assert.Equal(new[] { "photo.png", "plan one.txt", "notes.txt", "agenda.txt" }, mail.Attachments.Select(a => a.FileName));
            var header = result.ResultObject.MailHeader;
            Assert.Equal("Olga Brown", header.To_From);
            Assert.Equal(-1, header.Priority);
            Assert.Equal("Hello, the picture:", header.Snippet);
            Assert.Equal(_s.State(s => s.Account("read@alpha.example").SignTokens["Form_Sign_Movemsg"]), result.ResultObject.Tokens.Form_Sign_Movemsg);

            var cached = await Read(account, id, avoidCache: false);
            Assert.Equal(CallbackResults.FromCache, cached.Result);
            Assert.Equal(mail.Let_Body, cached.ResultObject.Mail.Let_Body);
        }

        [Fact]
        public async Task AttachmentsPartsOfWinmailAndPreviewsAreDownloaded()
        {
            var account = await _s.SignIn("read@alpha.example");
            var mail = (await Read(account, _s.Message("read@alpha.example", "Photos & notes").Id)).ResultObject.Mail;
            Task<CallbackResult<byte[]>> Download(string name, DownloadAttachMode mode, bool fromCache = false) => Wait.For<byte[]>(cb =>
                _s.Api.AttachGetter.DownloadAttachAsync(RequestContext.UiMessage, new AttachDownloadParameters
                {
                    AttachmentHost = mail.AttachmentHost, Attach = mail.Attachments.Single(a => a.FileName == name), Tokens = account.Tokens, Mode = mode
                }, cb), fromCache);

            Assert.Equal("1. Read mail", Encoding.UTF8.GetString((await Download("plan one.txt", DownloadAttachMode.Normal)).ResultObject));
            Assert.Equal("Meeting notes", Encoding.UTF8.GetString((await Download("notes.txt", DownloadAttachMode.Normal)).ResultObject));
            var photo = _s.Message("read@alpha.example", "Photos & notes").Attachments[0].Data;
            var preview = await Download("photo.png", DownloadAttachMode.Preview);
            Assert.Equal(CallbackResults.Successful, preview.Result);
            Assert.Equal(photo, preview.ResultObject);
            var again = await Download("photo.png", DownloadAttachMode.Preview, fromCache: true);
            Assert.Equal(CallbackResults.FromCache, again.Result);
            Assert.Equal(photo, again.ResultObject);
        }

        [Fact]
        public async Task SearchFindsMailOutsideSpamAndSuggestsWords()
        {
            var account = await _s.SignIn("search@alpha.example");

            var found = await Wait.For<SearchCallback>(cb => _s.Api.SearchGetter.GetSearchResultAsync(RequestContext.UiSearchresult,
                new SearchParameters { Tokens = account.Tokens, Query = "budget", Folder = new Folder { Id = "0" } }, cb));
            Assert.Equal(CallbackResults.Successful, found.Result);
            Assert.Equal(2, found.ResultObject.NumberOfFound);
            Assert.Equal(new[] { "Re: budget", "Budget & plan" }, found.ResultObject.MailHeaders.Select(m => m.Subject));
            Assert.Equal(new[] { "1", "0" }, found.ResultObject.MailHeaders.Select(m => m.FolderId));

            var inSpam = await Wait.For<SearchCallback>(cb => _s.Api.SearchGetter.GetSearchResultAsync(RequestContext.UiSearchresult,
                new SearchParameters { Tokens = account.Tokens, Query = "budget", Folder = new Folder { Id = "950" } }, cb));
            Assert.Equal(CallbackResults.Canceled, inSpam.Result);

            var words = await Wait.For<SearchSuggestCallback>(cb => _s.Api.SearchGetter.SearchSuggest(RequestContext.UiSearchresult,
                new SearchParameters { Tokens = account.Tokens, Query = "bud" }, cb));
            Assert.Equal("budget", words.ResultObject.Response.Single().Word, ignoreCase: true);
        }

        [Fact]
        public async Task ContactsComeByPriorityAndAreKeptInTheCache()
        {
            var account = await _s.SignIn("contacts@alpha.example");

            var result = await Wait.For<ContactsCallback>(cb => _s.Api.ContactsGetter.GetContactsListAsync(RequestContext.UiAddressbook, account.Tokens, cb));

            Assert.Equal(CallbackResults.Successful, result.Result);
            Assert.Equal(new[] { "rcpt@beta.example", "ivan@beta.example", "bob@outside.example" }, result.ResultObject.Result.Select(c => c.Email));
            Assert.Equal("Ivan Petrov", result.ResultObject.Result[1].DisplayName);
            var cached = await Wait.For<ContactsCallback>(cb => _s.Api.ContactsGetter.GetContactsListAsync(RequestContext.UiAddressbook, account.Tokens, cb, true), true);
            Assert.Equal(result.ResultObject.Result.Select(c => c.Email), cached.ResultObject.Result.Select(c => c.Email));
        }

        [Fact]
        public async Task AContactsAvatarIsDownloadedAndCachedAndAMissingOneIsNull()
        {
            await _s.SignIn("contacts@alpha.example");

            var data = await Wait.For(_s.Api.AvatarGetter.GetAvatarDataAsync("rcpt@beta.example", "Rita Rcpt"));

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, data.Take(4));
            Assert.Equal(data, _s.Api.CacheHandler.GetAvatar("rcpt@beta.example", false));
            Assert.Null(await Wait.For(_s.Api.AvatarGetter.GetAvatarDataAsync("bob@outside.example", "Bob Jones")));
        }

        private Task<CallbackResult<bool>> Handle(Action<MailHandler, Action<CallbackResult<bool>>> call) => Wait.For<bool>(cb => call(new MailHandler(), cb));

        private Mail M(string subject) => new Mail { Id = _s.Message("handler@alpha.example", subject).Id };

        [Fact]
        public async Task MarksAndMovesAreMadeOnTheServer()
        {
            var t = (await _s.SignIn("handler@alpha.example")).Tokens;
            var c = RequestContext.UiMessages;

            Assert.True((await Handle((h, cb) => h.MarkMailReadAsync(c, new MarkMailsParameters { Tokens = t, MarkedMails = new[] { M("read me") } }, cb))).ResultObject);
            Assert.True((await Handle((h, cb) => h.MarkMailFlagAsync(c, new MarkMailHeadersParameters { Tokens = t, MarkedMailsId = new[] { M("flag me").Id } }, cb))).ResultObject);
            Assert.True((await Handle((h, cb) => h.MoveMailsAsync(c, new MoveMailsParameters { Tokens = t, FromFolderId = "0", ToFolder = new Folder { Id = "1" }, MovingMails = new[] { M("file me") } }, cb))).ResultObject);

            Assert.False(_s.Message("handler@alpha.example", "read me").Unread);
            Assert.True(_s.Message("handler@alpha.example", "flag me").Flagged);
            Assert.Equal("1", _s.Message("handler@alpha.example", "file me").FolderId);
        }

        [Fact]
        public async Task DeletingGoesThroughTheBinAndSpamCanBeUndone()
        {
            var t = (await _s.SignIn("handler@alpha.example")).Tokens;
            var c = RequestContext.UiMessages;
            var oldNews = M("old news").Id;

            Assert.True((await Handle((h, cb) => h.RemoveMailsAsync(c, new MoveMailHeadersParameters { Tokens = t, FromFolderId = "0", MovingMailsId = new[] { M("delete me").Id } }, cb))).ResultObject);
            Assert.Equal("500002", _s.Message("handler@alpha.example", "delete me").FolderId);
            Assert.True((await Handle((h, cb) => h.RemoveMailsAsync(c, new MoveMailsParameters { Tokens = t, FromFolderId = "500002", MovingMails = new[] { new Mail { Id = oldNews } } }, cb))).ResultObject);
            Assert.Null(_s.Message("handler@alpha.example", "old news"));

            var won = new[] { M("You won") };
            Assert.True((await Handle((h, cb) => h.ReportAbuseAsync(c, new MarkMailsParameters { Tokens = t, MarkedMails = won }, cb))).ResultObject);
            Assert.Equal("950", _s.Message("handler@alpha.example", "You won").FolderId);
            Assert.True(_s.State(s => s.Account("handler@alpha.example").SpamSenders.Contains("win@spam.example")));
            Assert.True((await Handle((h, cb) => h.MarkMailNotSpam(c, new MarkMailsParameters { Tokens = t, MarkedMails = won }, cb))).ResultObject);
            Assert.Equal("0", _s.Message("handler@alpha.example", "You won").FolderId);
            Assert.False(_s.State(s => s.Account("handler@alpha.example").SpamSenders.Contains("win@spam.example")));

            var cleared = await Wait.For<bool>(cb => new MailHandler().ClearBinfolder(c, t, cb));
            Assert.True(cleared.ResultObject);
            Assert.Null(_s.Message("handler@alpha.example", "delete me"));
        }
    }
}
