using System;
using Telderia.Api.Network;
using Telderia.Model;

namespace DorvaTec.AccountViews
{
    /// <summary>
    /// The sign-in control a provider drives: it reports what the user entered and shows errors.
    /// </summary>
    public interface ILoginView
    {
        object DataContext { get; set; }
        Action<ProfileInfo> AccountInfoFulled { get; set; }
        Action<Settings> OtherSettingsFulled { get; set; }
        Action<string> CheckDomain { get; set; }
        void HandleError(CallbackResult<AccountInfo> callback);
        void HandleDomainSettingsError(CallbackResult<object> callback);
    }
}
