using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorvaTec.AccountViews;
using Telderia.Api.Network;
using Telderia.Model;

namespace DorvaTec
{
    /// <summary>
    /// One way to sign in (the own service, an IMAP provider, an OAuth2 provider) with the view it
    /// drives.
    /// </summary>
    public interface IAccountProvider
    {
        AccountProviderType ProviderType { get; }
        IList<string> ProviderDomains { get; }
        bool IsInit { get; }
        Action<string> ChangeProvider { get; set; }
        Action<ProfileInfo> AccountInfoFulled { get; set; }
        void Init(ILoginView view);
        ILoginView GetAccountProviderLoginView();
        Task<CallbackResult<AccountInfo>> Login(ProfileInfo info);
        void HandleLoginError(CallbackResult<AccountInfo> result);
    }
}
