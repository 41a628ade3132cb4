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

            Assert.Equal(CallbackResults.Canceled, inSpam.Result);
        }
    }
}
