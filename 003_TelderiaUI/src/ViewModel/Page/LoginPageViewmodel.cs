/*
 * Hosts the login page for whichever account provider fits the entered address. LoadPage picks a
 * provider from AccountProviderType and Email, shows that provider's login view through
 * ServiceContent and hooks its ChangeProvider and AccountInfoFulled callbacks. When the provider
 * reports filled profile info, the view model logs in and, on success, registers the account and
 * opens the main list. A provider can be replaced either by raising ChangeProvider or by a login
 * error code that maps to another provider, and both paths rebuild the view and rehook callbacks.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Phone.Tasks;
using System;
using Telderia.Api;
using Telderia.Api.Network;
using Telderia.Model;
using Telderia.UI.Services;
using DorvaTec;
using DorvaTec.AccountViews;

namespace Telderia.UI.ViewModel.Page
{
    public class LoginPageViewModel : BaseViewModel
    {
        private readonly ApiHandlersFabric _apiHandlersFabric;
        private readonly ViewModelLocator _viewModelLocator;
        private readonly IAccountProvidersFactory _accountProvidersFactory;
        /// <summary>
        /// Current provider. It stays null until Load runs, and ChangeAccountProvider and the login
        /// handlers read it, so Load must execute first.
        /// </summary>
        private IAccountProvider _accountProvider;
        public List<IAccountProvider> Providers = new List<IAccountProvider>();
        
        public LoginPageViewModel(ViewModelLocator viewModelLocator, ApiHandlersFabric apiHandlersFabric, IAccountProvidersFactory accountProvidersFactory)
        {
            this._apiHandlersFabric = apiHandlersFabric;
            this._viewModelLocator = viewModelLocator;
            this._accountProvidersFactory = accountProvidersFactory;
            Load = new DelegateCommand(LoadPage);
        }
        
        public AccountProviderType AccountProviderType { get; set; }

        public string Email { get; set; }
        
        private ILoginView _serviceContent;

        public ILoginView ServiceContent
        {
            get { return _serviceContent; }
            set
            {
                _serviceContent = value;
                this.RaisePropertyChanged("ServiceContent");
            }
        }

        public ICommand Load { get; set; }


        /// <summary>
        /// Runs from the provider's ChangeProvider callback. A new provider is resolved from the
        /// email, but the view is rebuilt only when its ProviderType differs, so an address within
        /// the same service keeps the current login view.
        /// </summary>
        private void ChangeAccountProvider(string email)
        {
            var accountProvider = _accountProvidersFactory.GetAccountProvider(email);

            if (_accountProvider.ProviderType != accountProvider.ProviderType)
            {
                this.SetProvider(accountProvider);
            }
        }

        private void SetProvider(IAccountProvider accountProvider)
        {
            _accountProvider = accountProvider;
            this.ServiceContent = _accountProvider.GetAccountProviderLoginView();
            this.SignToEvents();
        }

        private void LoadPage()
        {
            this._accountProvider = _accountProvidersFactory.GetAccountProvider(AccountProviderType, Email);
            this.ServiceContent = _accountProvider.GetAccountProviderLoginView();
            this.SignToEvents();
        }

        /// <summary>
        /// Each handler is attached only when the callback has no subscribers. Calling this again
        /// for a provider that is already hooked therefore does not add a second handler.
        /// </summary>
        private void SignToEvents()
        {

            if (_accountProvider.ChangeProvider == null)
            {
                _accountProvider.ChangeProvider += ChangeAccountProvider;
            }

            if (_accountProvider.AccountInfoFulled == null)
            {
                _accountProvider.AccountInfoFulled += AccountInfoFulledHandle;
            }
        }

        /// <summary>
        /// InProgress is set around the awaited login. On success the steps run in order: store the
        /// account, make it active, create default preferences, set up toast subscription, then
        /// open the main list with history cleared. A failure or a null account goes to
        /// HandleLoginError.
        /// </summary>
        private async void AccountInfoFulledHandle(ProfileInfo info)
        {
            InProgress = true;

            var result = await _accountProvider.Login(info);

            InProgress = false;

            if (result.Result == CallbackResults.Successful && result.ResultObject != null)
            {
                var resultObject = result.ResultObject;
                _apiHandlersFabric.AccountService.AddAccount(resultObject);

                _viewModelLocator.SwitchAccount(resultObject);

                _viewModelLocator.TryCreateDefaultPreference();

                _viewModelLocator.PushService.ProcessToastSubscription(false);

                PageNavigationHelper.ShowMainListPage(false, PageNavigationHelper.NavigateMethod.NavigateAndClear, true);
            }
            else
            {
                this.HandleLoginError(result);
            }
        }

        /// <summary>
        /// When the error code maps to another provider, the page switches to that provider's login
        /// view instead of reporting the error. Otherwise, or when Error is null, the current
        /// provider handles the error.
        /// </summary>
        private void HandleLoginError(CallbackResult<AccountInfo> result)
        {
            if (result.Error != null)
            {
                var mailErrors = (Errors)result.Error;
                var anotherProvider = _accountProvidersFactory.GetAccountProviderByCode(mailErrors.Code);

                if (anotherProvider != null)
                {
                    this._accountProvider = anotherProvider;
                    this.ServiceContent = _accountProvider.GetAccountProviderLoginView();
                    this.SignToEvents();
                    return;
                }
            }
            
            _accountProvider.HandleLoginError(result);
        }
    }
}
