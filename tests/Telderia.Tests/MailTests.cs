/*
 * Calls the mail API directly, without the UI, for a search in folder 950, a locked folder's list,
 * and the avatar source for other than one address. Wait.For awaits the callback the call is given
 * and returns it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>Branches of the mail API that no job test reaches.</summary>
    [Collection("stand-in")]
    public class MailTests
    {
        private readonly StandIn _s;

        public MailTests(StandIn s) { _s = s; }

        [Fact]
        public async Task ASearchInTheSpamFolderIsCanceled()
        {
            var account = await _s.SignIn("search@alpha.example");

            var inSpam = await Wait.For<SearchCallback>(cb => _s.Api.SearchGetter.GetSearchResultAsync(RequestContext.UiSearchresult,
                new SearchParameters { Tokens = account.Tokens, Query = "budget", Folder = new Folder { Id = "950" } }, cb));

            // Folder 950 is where ReadJobsTests finds reported spam, and a search there ends as
            // Canceled.
            Assert.Equal(CallbackResults.Canceled, inSpam.Result);
        }

        [Fact]
        public async Task ALockedFolderListsNothingAndTellsAtOnceThatItsCacheIsSaved()
        {
            var account = await _s.SignIn("ui-list-locked@alpha.example");

            var locked = await Wait.For<MailListCallback>(cb => _s.Api.MailListGetter.GetMailHeaderListAsync(RequestContext.InternalPrefetcher,
                new GetMailListParameters { Source = DataSource.ServerOnly, Tokens = account.Tokens, Folder = new Folder { Id = "1" }, UpdateMsgs = true }, cb));

            Assert.Equal(FolderLockStatus.Locked, locked.ResultObject.Parameters.Folder.LockedStatus);
            Assert.Empty(locked.ResultObject.Mails);
            // WaitOne returns true only if the cache-save event is set within AppSession.Timeout,
            // even though nothing was listed.
            Assert.True(locked.ResultObject.CacheSaveDoneEvent.WaitOne(AppSession.Timeout));
        }

        [Fact]
        public void AnAvatarSourceForNoOrSeveralAddressesIsThePlaceholder()
        {
            var getter = _s.Api.AvatarGetter;

            // Both an empty list and two addresses give the same placeholder path.
            Assert.Equal("/Images/no_avatar90x90.png", getter.GetAvatarImageSource(new List<string>()));
            Assert.Equal("/Images/no_avatar90x90.png", getter.GetAvatarImageSource(new List<string> { "a@alpha.example", "b@alpha.example" }));
        }
    }
}
