/*
 * Each provider describes one sign-in route: a type and address domains given to the base
 * constructor, plus either the password login here or the OAuth2 endpoints set in the OAuth2
 * subclasses' constructors. Init must run first; it wires the login view's callbacks and makes
 * IsInit true. Without Init, View stays null and HandleLoginError throws. A filled form flows from
 * the view through OnAccountInfoFulled to whoever set AccountInfoFulled. Complete stamps a
 * successful login result with the password and the provider type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorvaTec.AccountViews;
using Telderia.Api.Network;
using Telderia.Model;

namespace DorvaTec.AccountProviders
{
    /// <summary>
    /// Signs in with a login and password at the own service, which also collects mail from
    /// external IMAP/POP domains once their server settings are sent.
    /// </summary>
    public abstract class AccountProvider : IAccountProvider
    {
        /// <summary>
        /// One client per provider instance, shared by Login and the domain-settings callback.
        /// </summary>
        private readonly LoginWebClient _loginWebClient = new LoginWebClient();

        /// <summary>
        /// ProviderDomains holds this array itself, so adding to it through IList throws. A
        /// provider passing no domains gets an empty list.
        /// </summary>
        protected AccountProvider(AccountProviderType providerType, params string[] providerDomains)
        {
            ProviderType = providerType;
            ProviderDomains = providerDomains;
        }

        public AccountProviderType ProviderType { get; private set; }

        public IList<string> ProviderDomains { get; private set; }

        public bool IsInit
        {
            // True once Init has stored a view; nothing here clears it again.
            get { return View != null; }
        }

        public Action<string> ChangeProvider { get; set; }

        public Action<ProfileInfo> AccountInfoFulled { get; set; }

        protected ILoginView View { get; private set; }

        /// <summary>
        /// Passes on what the view reports: the entered account, a typed address that may belong to
        /// another provider, and external server settings (sent, then signed in with).
        /// </summary>
        public virtual void Init(ILoginView view)
        {
            View = view;
            view.AccountInfoFulled = OnAccountInfoFulled;
            // The typed address goes out untouched; deciding whether another provider owns it is
            // left to the ChangeProvider subscriber, and with none set the check does nothing.
            view.CheckDomain = email =>
            {
                if (ChangeProvider != null)
                {
                    ChangeProvider(email);
                }
            };
            // The settings go to the server first. Only a Successful result turns them into a
            // ProfileInfo of the user's email and password; otherwise the view shows the error and
            // nothing is raised.
            view.OtherSettingsFulled = async settings =>
            {
                var result = await _loginWebClient.SendDomainSettings(settings);
                if (result.Result != CallbackResults.Successful)
                {
                    View.HandleDomainSettingsError(result);
                    return;
                }
                // This goes through the same path as a form filled in by hand, so the listener
                // cannot tell the two apart.
                OnAccountInfoFulled(new ProfileInfo { Account = settings.User.Email, Password = settings.User.Password });
            };
        }

        public ILoginView GetAccountProviderLoginView()
        {
            return View;
        }

        public virtual async Task<CallbackResult<AccountInfo>> Login(ProfileInfo info)
        {
            // Checked before any request, so an offline attempt returns NoNetwork without touching
            // the client.
            if (!NetworkHelper.IsNetworkAvailable)
            {
                return new CallbackResult<AccountInfo> { Result = CallbackResults.NoNetwork };
            }
            // The password is passed on separately because Complete writes it into the returned
            // account.
            return Complete(await _loginWebClient.PasswordLogin(info.Account, info.Password), info.Password);
        }

        public void HandleLoginError(CallbackResult<AccountInfo> result)
        {
            // Throws NullReferenceException if Init was never called, since View is then null.
            View.HandleError(result);
        }

        protected void OnAccountInfoFulled(ProfileInfo info)
        {
            if (AccountInfoFulled != null)
            {
                AccountInfoFulled(info);
            }
        }

        /// <summary>
        /// A signed-in account keeps what renews its session: the password (the refresh token for
        /// OAuth2) and this provider's type.
        /// </summary>
        protected CallbackResult<AccountInfo> Complete(CallbackResult<AccountInfo> result, string password)
        {
            // Failed results, and successes with no ResultObject, pass through unchanged.
            if (result.Result == CallbackResults.Successful && result.ResultObject != null)
            {
                result.ResultObject.Password = password;
                result.ResultObject.AccountAccountProviderType = ProviderType;
            }
            return result;
        }
    }

    public class TeldeRiaAccountProvider : AccountProvider
    {
        public TeldeRiaAccountProvider() : base(AccountProviderType.TeldeRia, "@webpost.example", "@alpha.example")
        {
        }
    }

    /// <summary>
    /// Takes no domains, so its ProviderDomains is empty; it signs in by the same password route as
    /// the others.
    /// </summary>
    public class OtherAccountProvider : AccountProvider
    {
        public OtherAccountProvider() : base(AccountProviderType.Other)
        {
        }
    }

    public class RamblerAccountProvider : AccountProvider
    {
        public RamblerAccountProvider() : base(AccountProviderType.Rambler, "@rambler.ru", "@lenta.ru", "@ro.ru")
        {
        }
    }

    public class YandexAccountProvider : AccountProvider
    {
        public YandexAccountProvider() : base(AccountProviderType.Yandex, "@yandex.ru", "@ya.ru")
        {
        }
    }

    /// <summary>
    /// The endpoints and scopes set here drive the OAuth2 base class; access_type=offline asks
    /// Google for a refresh token as well.
    /// </summary>
    public class GoogleAccountProvider : OAuth2AccountProvider
    {
        public GoogleAccountProvider() : base(AccountProviderType.Google, "@gmail.com", "@googlemail.com")
        {
            AuthorizationUrl = "https://accounts.google.com/o/oauth2/auth";
            TokenUrl = "https://accounts.google.com/o/oauth2/token";
            UserProfileUrl = "https://www.googleapis.com/oauth2/v1/userinfo";
            Scopes = new List<string> { "email", "https://mail.google.com/" };
            MoreAuthParameters = "&access_type=offline";
        }
    }

    public class OutlookAccountProvider : OAuth2AccountProvider
    {
        public OutlookAccountProvider() : this(AccountProviderType.Outlook, "@outlook.com", "@hotmail.com", "@live.com")
        {
        }

        /// <summary>
        /// This protected constructor lets a subclass reuse these endpoints and scopes under
        /// another provider type and domain list.
        /// </summary>
        protected OutlookAccountProvider(AccountProviderType providerType, params string[] providerDomains)
            : base(providerType, providerDomains)
        {
            AuthorizationUrl = "https://login.live.com/oauth20_authorize.srf";
            TokenUrl = "https://login.live.com/oauth20_token.srf";
            UserProfileUrl = "https://apis.live.net/v5.0/me";
            Scopes = new List<string> { "wl.emails", "wl.imap", "wl.offline_access" };
        }
    }

    /// <summary>
    /// Outlook's sign-in under its older name; no address is sent to it by domain.
    /// </summary>
    public class HotmailAccountProvider : OutlookAccountProvider
    {
        public HotmailAccountProvider() : base(AccountProviderType.Hotmail)
        {
        }
    }
}
