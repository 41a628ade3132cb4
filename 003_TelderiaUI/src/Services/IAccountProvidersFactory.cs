using DorvaTec;
using Telderia.Model;

namespace Telderia.UI.Services
{
    /// <summary>
    /// Hands out the sign-in provider for a provider type, an e-mail address or a server code.
    /// </summary>
    public interface IAccountProvidersFactory
    {
        IAccountProvider GetAccountProvider(AccountProviderType accountProviderType, string email);

        IAccountProvider GetAccountProvider(string email);

        IAccountProvider GetAccountProviderByCode(string code);
    }
}
