/*
 * Tests CacheHandler on the isolated store. xUnit creates a new instance for each test, so every
 * test switches to its own random account in the constructor and removes that account's data in
 * Dispose. Headers builds mails whose ids are zero-padded to 20 digits, so ordinal order of the
 * ids matches numeric order, and Page builds list parameters for folder "0". The class is in the
 * same collection as the app tests because those wipe the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telderia.Api.Parameters;
using Telderia.Api.Service;
using Telderia.Model;
using Toolkit.Binary;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>
    /// The cache handler's rules for mail lists, full mails, folders and drafts, on the isolated store
    /// (which the app's tests wipe, hence the shared collection).
    /// </summary>
    [Collection("stand-in")]
    public class CacheHandlerTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance's account name is
        /// unique.
        /// </summary>
        private readonly string _account = "cache-" + Guid.NewGuid().ToString("N") + "@webpost.example";
        private readonly CacheHandler _cache = new CacheHandler();

        public CacheHandlerTests()
        {
            _cache.SwitchAccount(_account);
        }

        public void Dispose()
        {
            _cache.RemoveAccountData(_account);
        }

        private static List<Mail> Headers(int from, int count)
        {
            // For example, Headers(31, 20) gives ids 000…031 to 000…050, subjects "s31" to "s50"
            // and DateFull 1700000031 to 1700000050, all unread in folder "0".
            return Enumerable.Range(from, count)
                .Select(i => new Mail { Id = i.ToString("D20"), FolderId = "0", Subject = "s" + i, Unread = 1, DateFull = 1700000000 + i })
                .ToList();
        }

        private static GetMailListParameters Page(int page)
        {
            return new GetMailListParameters { Folder = new Folder { Id = "0" }, Page = page };
        }

        [Fact]
        public void SavedPagesAreServedNewestFirstByPage()
        {
            // Server pages: newest first, 20 each.
            _cache.SaveMailHeaderList(Headers(31, 20).OrderByDescending(m => m.Id).ToList(), Page(1));
            _cache.SaveMailHeaderList(Headers(21, 10).OrderByDescending(m => m.Id).ToList(), Page(2));

            var page1 = _cache.GetMailHeaderList(Page(1));
            var page2 = _cache.GetMailHeaderList(Page(2));
            // Page 1 holds 50 down to 31 and page 2 holds 30 down to 21, as saved; page 3 was
            // never saved, so it is empty.
            Assert.Equal(Enumerable.Range(31, 20).Reverse().Select(i => i.ToString("D20")), page1.Select(m => m.Id));
            Assert.Equal(Enumerable.Range(21, 10).Reverse().Select(i => i.ToString("D20")), page2.Select(m => m.Id));
            Assert.Empty(_cache.GetMailHeaderList(Page(3)));
        }

        [Fact]
        public void ANewFirstPageDropsMailsTheServerNoLongerHasAndKeepsOlderPages()
        {
            // Page 2 holds 1–20 and page 1 holds 21–40.
            _cache.SaveMailHeaderList(Headers(1, 20), Page(2));
            _cache.SaveMailHeaderList(Headers(21, 20), Page(1));
            // Mail 30 was deleted on the server and mail 41 arrived.
            var newFirst = Headers(21, 21).Where(m => m.Id != 30.ToString("D20")).ToList();

            // Ids 21–41 without 30 make 20 mails, so the expected total is these 20 plus page 2's
            // 20, which gives 40.
            _cache.SaveMailHeaderList(newFirst, Page(1));

            var all = _cache.GetMailHeaderList("0").Select(m => m.Id).ToList();
            Assert.DoesNotContain(30.ToString("D20"), all);
            Assert.Contains(41.ToString("D20"), all);
            Assert.Contains(1.ToString("D20"), all);
            Assert.Equal(40, all.Count);
        }

        [Fact]
        public void HeaderListsAreWrittenAndReadBackByAnotherHandler()
        {
            var header = Headers(5, 1)[0];
            header.FromFull = "\"Ann\" <ann@webpost.example>";
            header.Flagged = 1;
            header.Attachfiles = 2;
            header.Priority = 1;
            _cache.SaveMailToList(header);
            // Flushing writes the memory cache out, so the second handler reads what the store
            // holds.
            _cache.FlushMemoryCacheData();

            var other = new CacheHandler();
            other.SwitchAccount(_account);
            var read = other.GetMailHeaderList("0").Single();
            Assert.Equal(header.Id, read.Id);
            Assert.Equal(header.FromFull, read.FromFull);
            // Flagged 1, Attachfiles 2, Priority 1 and Unread 1 must come back as flagged, with
            // attachments, high priority and not read.
            Assert.True(read.IsFlagged && read.IsWithAttaches && read.IsHiPriority && !read.IsRead);
            Assert.Equal(header.DateFull, read.DateFull);
        }

        [Fact]
        public void TheTileCounterIsZeroUntilOneIsSaved()
        {
            // An account with no saved counter reads 0.
            Assert.Equal(0, _cache.GetTileCounter());
            _cache.SaveTileCounter(3);
            Assert.Equal(3, _cache.GetTileCounter());
        }

        [Fact]
        public void FullMailKeepsBodyAndAttachmentsAndDeleteRemovesIt()
        {
            var mail = new Mail
            {
                Id = "00000000000000000007", FolderId = "0", Subject = "Hi", Let_Body = "<b>body</b>",
                Attachments = new List<Attach> { new Attach { PartID = "7;0;1", FileName = "a.txt", FileSize = 3 } }
            };
            // The mail is saved both as a full mail and in the list, so DeleteMail must remove
            // both.
            _cache.SaveMailFull(mail);
            _cache.SaveMailToList(mail);

            var read = _cache.GetMailFull(new GetMailParameters { MailId = mail.Id });
            Assert.Equal("<b>body</b>", read.Let_Body);
            Assert.Equal("a.txt", read.Attachments.Single().FileName);

            _cache.DeleteMail(mail);
            Assert.Null(_cache.GetMailFull(new GetMailParameters { MailId = mail.Id }));
            Assert.Empty(_cache.GetMailHeaderList("0"));
        }

        [Fact]
        public void ClearingTheBinEmptiesItsListAndBodies()
        {
            // The mail goes to folder 500002, the folder this test expects ClearBinFolder to
            // empty.
            var mail = new Mail { Id = "00000000000000000009", FolderId = "500002", Subject = "old" };
            _cache.SaveMailToList(mail);
            _cache.SaveMailFull(mail);

            _cache.ClearBinFolder();

            Assert.Empty(_cache.GetMailHeaderList("500002"));
            Assert.Null(_cache.GetMailFull(new GetMailParameters { MailId = mail.Id }));
        }

        [Fact]
        public void FolderLockStatusIsUpdatedInTheStoredList()
        {
            _cache.SaveFoldersList(new[] { new Folder { Id = "0", Name = "Inbox" }, new Folder { Id = "7", Name = "Secret", Locked = 1 } });

            // The update carries only the id and the new status; the stored name must be kept.
            _cache.UpdateFolderLockStatus(new Folder { Id = "7", LockedStatus = FolderLockStatus.Locked });

            var folders = _cache.GetFolderList().ToList();
            Assert.Equal(FolderLockStatus.Locked, folders.Single(f => f.Id == "7").LockedStatus);
            Assert.Equal("Secret", folders.Single(f => f.Id == "7").Name);
        }

        [Fact]
        public void ALocalDraftDropsAttachmentsWhoseFileIsGoneUnlessItIsAServerDraft()
        {
            var mail = new Mail
            {
                Id = "offline1", Subject = "draft",
                Attachments = new List<Attach> { new Attach { FileName = "kept.txt", Data = new byte[] { 1 } }, new Attach { FileName = "lost.txt" } }
            };
            // Only the first attachment has Data, so only "kept.txt" is expected back.
            _cache.SaveLocalDraft(mail, SendType.Reply);
            var draft = _cache.GetLocalDraft();
            Assert.Equal(SendType.Reply, draft.SendType);
            Assert.Equal(new[] { "kept.txt" }, draft.Mail.Attachments.Select(a => a.FileName));

            mail.Attachments = new List<Attach> { new Attach { FileName = "remote.txt" } };
            // As a server draft, an attachment without data is kept.
            _cache.SaveLocalDraft(mail, SendType.ServerDraft);
            Assert.Single(_cache.GetLocalDraft().Mail.Attachments);

            // Saving null removes the stored draft.
            _cache.SaveLocalDraft(null);
            Assert.Null(_cache.GetLocalDraft());
        }

        [Fact]
        public void BinarySerializerRoundTripsAndRejectsAnotherType()
        {
            // The null entry in the attachment list checks that nulls inside lists survive the
            // round trip.
            var draft = new LocalDraft { SendType = SendType.Forward, Mail = new Mail { Id = "1", Unread = 1, DateFull = 5L, Attachments = new List<Attach> { new Attach { FileName = "x" }, null } } };
            var data = BinarySerializer.Serialize(draft);

            var read = BinarySerializer.Deserialize<LocalDraft>(data);
            Assert.Equal(SendType.Forward, read.SendType);
            Assert.Equal(1, read.Mail.Unread);
            Assert.Equal("x", read.Mail.Attachments[0].FileName);
            Assert.Null(read.Mail.Attachments[1]);
            // Data of an older shape, with a property the type no longer has, is still read.
            var older = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(data).Replace("FileName", "OldField"));
            Assert.Null(BinarySerializer.Deserialize<LocalDraft>(older).Mail.Attachments[0].FileName);
            // Data written for LocalDraft read as Folder throws InvalidCastException instead of
            // returning partial data.
            Assert.Throws<InvalidCastException>(() => BinarySerializer.Deserialize<Folder>(data));
            // With the first byte set to 2, Deserialize returns null rather than throwing.
            data[0] = 2;
            Assert.Null(BinarySerializer.Deserialize<LocalDraft>(data));
        }
    }
}
