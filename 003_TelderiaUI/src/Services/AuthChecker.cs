/*
 * Extension checks on a callback result; each returns true when it has handled one failure kind,
 * so the caller can stop processing. CheckNoAuth marks the current account's session as expired,
 * removes the account and opens the login page for its provider and address. CheckNoNetwork shows
 * the network-unavailable notice.
 */
using Telderia.Api.Network;
using Telderia.Model;

namespace Telderia.UI.Services
{
    public static class AuthChecker
    {
        public static bool CheckNoAuth<T>(this CallbackResult<T> result)
        {
            if (result.Result == CallbackResults.NoAuth)
            {
                var account = App.Locator.ApiHandlersFabric.AccountService.AccountInfo;
                // Requests that lose the session together each end here; the first one has
                // already dropped the account and opened the login page.
                if (account == null)
                    return true;
                account.AccountStatus = AccountStatus.SessionExpired;
                App.Locator.ApiHandlersFabric.AccountService.RemoveAccount(account.Account);
                PageNavigationHelper.ShowLoginPage(account.AccountAccountProviderType, account.Account, PageNavigationHelper.NavigateMethod.Navigate);
                return true;
            }
            return false;
        }

        public static bool CheckNoNetwork<T>(this CallbackResult<T> result)
        {
            if (result.Result == CallbackResults.NoNetwork)
            {
                App.ShowNetworkUnavailable();
                return true;
            }
            return false;
        }
    }
}
