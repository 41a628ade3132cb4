using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorvaTec.AccountProviders;
using Telderia.Api;
using Telderia.Api.Network;
using Telderia.Model;
using Telderia.Stubs.MailServer;
using Telderia.UI.ViewModel;
using Xunit;

namespace Telderia.Tests
{
    /// <summary>
    /// The mail service stand-in, started once with seed.json and used as this process's proxy, and
    /// the request settings the app makes in ViewModelLocator.ResetViewModelLocator.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly ViewModelLocator _locator = new ViewModelLocator();

        public MailServer Server { get; }
        public ApiHandlersFabric Api => _locator.ApiHandlersFabric;

        public StandIn()
        {
            Server = MailServer.Start(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            Server.UseAsProxy();
            UseApiSettings();
            ClearCaches();
        }

        /// <summary>The request settings and session renewal the app makes (ViewModelLocator's), for Api; a started app sets its own.</summary>
        public void UseApiSettings() => _locator.ResetViewModelLocator();

        /// <summary>Signs in with the seeded password and makes the account the current one, as SwitchAccount does.</summary>
        public async Task<AccountInfo> SignIn(string email)
        {
            var result = await new TeldeRiaAccountProvider().Login(new ProfileInfo { Account = email, Password = State(s => s.Account(email).Password) });
            Assert.Equal(CallbackResults.Successful, result.Result);
            Api.AccountService.AccountInfo = result.ResultObject;
            Api.CacheHandler.SwitchAccount(email);
            return result.ResultObject;
        }

        public T State<T>(Func<MailState, T> read)
        {
            lock (Server.State.Sync) return read(Server.State);
        }

        /// <summary>The account a session cookie is live for, or null.</summary>
        public string SessionOwner(string cookie) => State(s => s.Sessions.TryGetValue(cookie ?? "", out var x) ? x.Email : null);

        public Telderia.Stubs.MailServer.Message Message(string email, string subject)
            => State(s => s.Account(email).Messages.SingleOrDefault(m => m.Subject == subject));

        /// <summary>The cache lives in the real isolated store, and message ids repeat from run to run.</summary>
        private void ClearCaches()
        {
            foreach (var email in State(s => s.Accounts.Keys.ToList()))
                Api.CacheHandler.RemoveAccountData(email);
        }

        public void Dispose()
        {
            ClearCaches();
            Server.Dispose();
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }

    public static class Wait
    {
        /// <summary>
        /// Starts a callback-style call and returns its first answer that is not from the cache
        /// (or the first of all when fromCache is set); the callbacks come on pool threads.
        /// </summary>
        public static Task<CallbackResult<T>> For<T>(Action<Action<CallbackResult<T>>> start, bool fromCache = false)
        {
            var tcs = new TaskCompletionSource<CallbackResult<T>>(TaskCreationOptions.RunContinuationsAsynchronously);
            start(r =>
            {
                if (fromCache || r.Result != CallbackResults.FromCache) tcs.TrySetResult(r);
            });
            return tcs.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }

        public static Task<T> For<T>(Task<T> task) => task.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
