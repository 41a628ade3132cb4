/*
 * Keeps one shared instance of each account provider and hands it out by provider type, by a
 * matching address or by a code string. The constructor fills the list once. Each lookup returns
 * the stored instance and, only if it is not yet initialized, attaches a login view built for its
 * type. Because instances are reused, an email passed on a later lookup never reaches a view that
 * is already attached.
 */
using System.Collections.Generic;
using System.Linq;
using DorvaTec;
using DorvaTec.AccountProviders;
using DorvaTec.AccountViews;
using Telderia.Api;
using Telderia.Model;
using Telderia.UI.View.Controls;
using Telderia.UI.ViewModel;
using Telderia.UI.ViewModel.Page;


namespace Telderia.UI.Services
{
    public class AccountProvidersFactory : IAccountProvidersFactory
    {
        /// <summary>
        /// Both fields are kept only to build the OtherLoginViewModel instances that InitProvider
        /// creates.
        /// </summary>
        private readonly ViewModelLocator _viewModelLocator;
        private readonly ApiHandlersFabric _apiHandlersFabric;

        public AccountProvidersFactory(ViewModelLocator viewModelLocator, ApiHandlersFabric apiHandlerFabric)
        {
            _viewModelLocator = viewModelLocator;
            _apiHandlersFabric = apiHandlerFabric;            
            // The provider list already exists when Init runs, because field initializers run
            // before the constructor body, even though the field is declared further down.
            Init();
        }

        public IAccountProvider GetAccountProvider(AccountProviderType accountProviderType, string email)
        {
            //Учтем, что он типа может использоваться повторно
            var accountProvider = _accountProviders.Single(x => x.ProviderType.Equals(accountProviderType));
            // Single throws if no provider, or more than one, has this type; an already
            // initialized provider comes back untouched.
            if (!accountProvider.IsInit)
            {
                InitProvider(accountProvider, email);
            }
            return accountProvider;
        }


        private void Init()
        {
            _accountProviders.Add(new GoogleAccountProvider());
            _accountProviders.Add(new HotmailAccountProvider());
            _accountProviders.Add(new OutlookAccountProvider());
            _accountProviders.Add(new OtherAccountProvider());
            _accountProviders.Add(new TeldeRiaAccountProvider());
            _accountProviders.Add(new RamblerAccountProvider());
            _accountProviders.Add(new YandexAccountProvider());
        }

        private readonly List<IAccountProvider> _accountProviders = new List<IAccountProvider>();

        /// <summary>
        /// Chooses the view by type: an OAuth control, the app's own login view marked as a mail
        /// account, or a domain-based login view whose fresh view model gets the provider's
        /// DomainList. A type with no case here stays uninitialized, so every lookup tries it
        /// again.
        /// </summary>
        private void InitProvider(IAccountProvider accountProvider, string email = "")
        {
            switch (accountProvider.ProviderType)
            {
                case AccountProviderType.Google:
                    accountProvider.Init(new OAuthUserControl { LastEmail = email});
                    break;

                case AccountProviderType.Yahoo:
                    accountProvider.Init(new OAuthUserControl { LastEmail = email });
                    break;

                case AccountProviderType.TeldeRia:
                    accountProvider.Init(new LoginView { AccountLogo = MultiResImageChooser.LoginLogo, IsMailAccount = true, Email = email });
                    break;

                case AccountProviderType.Other:
                    accountProvider.Init(new OtherLoginView {AccountText = Localization.Strings.OtherAccount, Email = email, DataContext = new OtherLoginViewModel(_viewModelLocator, _apiHandlersFabric)
                        {
                            DomainList = accountProvider.ProviderDomains
                        }});
                    break;

                case AccountProviderType.Outlook:
                    accountProvider.Init(new OAuthUserControl { LastEmail = email });
                    break;

                case AccountProviderType.Rambler:
                    accountProvider.Init(new OtherLoginView
                        { AccountLogo = MultiResImageChooser.RamblerLogo, Email = email, DataContext = new OtherLoginViewModel(_viewModelLocator, _apiHandlersFabric)
                            {
                                DomainList = accountProvider.ProviderDomains
                            }});
                    break;

                case AccountProviderType.Yandex:
                    accountProvider.Init(new OtherLoginView
                        { AccountLogo = MultiResImageChooser.YandexLogo, Email = email, DataContext = new OtherLoginViewModel(_viewModelLocator, _apiHandlersFabric)
                            {
                                DomainList = accountProvider.ProviderDomains
                            }});
                    break;
            }
        }



        /// <summary>
        /// Returns the first provider, in the order Init added them, that has any domain occurring
        /// anywhere in the address as a substring. If no provider matches, the Other provider is
        /// used.
        /// </summary>
        public IAccountProvider GetAccountProvider(string email)
        {
            var accountProvider = _accountProviders.FirstOrDefault(provider => provider.ProviderDomains.Any(email.Contains));
            if (accountProvider == null)
            {
                accountProvider = _accountProviders.Single(p => p.ProviderType.Equals(AccountProviderType.Other));
            }
            if (!accountProvider.IsInit)
            {
                InitProvider(accountProvider, email);
            }
            return accountProvider;
        }


        /// <summary>
        /// Code "802" selects the Google provider and "805" the Outlook one, each initialized with
        /// an OAuth control that has no LastEmail. Any other code returns null.
        /// </summary>
        public IAccountProvider GetAccountProviderByCode(string code)
        {
            IAccountProvider accountProvider = null;
            if (code == "802")
            {
                accountProvider = _accountProviders.Single(x => x.ProviderType.Equals(AccountProviderType.Google));
                if (!accountProvider.IsInit)
                {
                    accountProvider.Init(new OAuthUserControl());
                }
            }
            if (code == "805")
            {
                accountProvider = _accountProviders.Single(x => x.ProviderType.Equals(AccountProviderType.Outlook));
                if (!accountProvider.IsInit)
                {
                    accountProvider.Init(new OAuthUserControl());
                }
            }            
            return accountProvider;
        }
    }
}
