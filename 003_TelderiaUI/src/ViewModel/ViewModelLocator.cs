/*
 * Creates the app's view models and services on first property read and caches most of them in
 * fields, so callers share one instance until a reset clears that field. The constructor runs a
 * full reset, which also sets the static WebClientFabric request settings and installs a RenewAuth
 * callback. That callback logs the current account in again through its provider and either stores
 * the fresh tokens or drops the account. Page view models are cleared on every reset, some
 * services only on a full one. Several properties return a new object on every read instead of
 * caching.
 */
using System;
using System.Runtime.Serialization.Json;
using Telderia.Api;
using Telderia.Api.Network;
using Telderia.Model;
using Telderia.UI.Services;
using Telderia.UI.ViewModel.Page;
using Microsoft.Phone.Tasks;
using DorvaTec;
using DorvaTec.AccountProviders;
using Toolkit.Services;

namespace Telderia.UI.ViewModel
{
    public class ViewModelLocator
    {
        /// <summary>
        /// Инициализация класса ViewModelLocator.
        /// </summary>
        public ViewModelLocator()
        {
            // A full reset here sets WebClientFabric and RenewAuth before any property is read, so
            // requests made by the first view models already carry them.
            ResetViewModelLocator(true);
        }


        #region Поля

        /// <summary>
        /// Cached instances are filled lazily by the matching properties; a null field means the
        /// next read builds a new instance.
        /// </summary>
        private ObjectLocator _objectLocator;
        /// <summary>
        /// _apiHandlersFabric, _selectServicePageViewModel, _accountService and _tileService are
        /// not nulled by either reset mode, so they last as long as this locator.
        /// </summary>
        private ApiHandlersFabric _apiHandlersFabric;
        private PushService _pushService;
        private SelectServicePageViewModel _selectServicePageViewModel;
        private IAccountService _accountService;
        private MainPageViewModel _mainPageViewModel;
        private ContactsViewModel _contactsViewModel;
        private ReadMailPageViewModel _readMailPageViewModel;
        private PreferenceViewModel _preferenceViewModel;
        private WriteMailPageViewModel _sendMailPageViewModel;
        private ImageBrowserPageViewModel _imageBrowserPageViewModel;
        private PrefetchService _prefetchService;
        private IDataLocator _dataLocator;
        private TileService _tileService;

        #endregion



        #region Явные свойства

        /// <summary>
        /// Сброс кеша в результате обновления приложения.
        /// </summary>
        public void ResetViewModelLocator(bool isFullReset = true)
        {
            // Any exception below is caught and discarded, so the remaining reset steps are
            // skipped without being reported.
            try
            {

            // The old main view model is detached through UnsubscribeEvents before its reference
            // is dropped; the next MainPageViewModel read builds a new one.
            if (_mainPageViewModel != null)
                _mainPageViewModel.UnsubscribeEvents();

            // Reading mail and preferences both take MainPageViewModel in their constructors, so
            // clearing them with it makes their next instances use the new main view model.
            _mainPageViewModel = null;
            _contactsViewModel = null;
            _readMailPageViewModel = null;
            _preferenceViewModel = null;
            _sendMailPageViewModel = null;

            // A partial reset stops here: services, the object locator, the WebClientFabric
            // settings and RenewAuth keep their current values.
            if (!isFullReset)
                return;

            _objectLocator = null;
            _pushService = null;
            _imageBrowserPageViewModel = null;
            _prefetchService = null;
            _dataLocator = null;

            // основные параметры запросов
            WebClientFabric.Version = App.AppVersion;
            WebClientFabric.DontUseGzip = false;
            WebClientFabric.DontUseHttps = false;
            // Platform tag: on Windows Phone 8 it is "wp8", so UserAgent becomes "mobmail wp8 "
            // followed by App.AppVersion.
            WebClientFabric.STATISTICS_MP = PlatformHelper.IsWinPhone8 ? "wp8" : "wp7";
            // The following statements read ApiHandlersFabric, which builds it on first use from
            // the same "mobmail {tag} {version}" string; that works only because STATISTICS_MP is
            // already set above.
            WebClientFabric.UserAgent = string.Format("mobmail {0} {1}", WebClientFabric.STATISTICS_MP, App.AppVersion);

            // операции кеша
            WebClientFabric.CacheHandler = ApiHandlersFabric.CacheHandler;
            WebClientFabric.AccountService = ApiHandlersFabric.AccountService;

            // Обновление авторизации
            WebClientFabric.RenewAuth = async (context, onSuccess, onFail, onError) =>
            {
                // RenewAuth works on the account currently held by AccountService. With no account
                // it reports failure at once and does nothing else.
                AccountInfo accountInfo = ApiHandlersFabric.AccountService.AccountInfo;
                if (accountInfo == null)
                {
                    onFail();
                    return;
                }

                // The stored provider type picks which provider's Login renews the tokens.
                AccountProviderType accountProvider = accountInfo.AccountAccountProviderType;


                switch (accountProvider)
                {
                    case AccountProviderType.Google:
                        // For Google the stored Password is sent as the refresh token. On success
                        // the returned Password replaces it, and the cookie and sign tokens are
                        // copied into the existing Tokens object, which must therefore be
                        // non-null.
                        CallbackResult<AccountInfo> googleResult = await new GoogleAccountProvider().Login(new ProfileInfo()
                            {
                                Account = accountInfo.Account,
                                UserEmail = new UserEmail() {Email = accountInfo.Account},
                                GoogleToken = new GoogleToken(){RefreshToken =  accountInfo.Password}
                            });
                        if (googleResult.Result == CallbackResults.Successful)
                        {      
                            accountInfo.Password = googleResult.ResultObject.Password;
                            accountInfo.Tokens.CookieToken = googleResult.ResultObject.Tokens.CookieToken;
                            accountInfo.Tokens.SignTokens = googleResult.ResultObject.Tokens.SignTokens;

                            // The updated AccountInfo is assigned back before onSuccess receives
                            // the new cookie token and sign tokens.
                            ApiHandlersFabric.AccountService.AccountInfo = accountInfo;
                            onSuccess(googleResult.ResultObject.Tokens.CookieToken, accountInfo.Tokens.SignTokens);
                        }
                        else
                        {
                            // On failure onFail runs first, then the account is dropped. The push
                            // subscription for its email is removed, its password is cleared and
                            // the current account becomes null, so the next RenewAuth call fails
                            // at the null check.
                            onFail();

                            // Reading PushService may build it here, and building it also builds
                            // MainPageViewModel and its dependencies if they are absent.
                            PushService.UnsubscribeByEmail(accountInfo.Account);
                            ApiHandlersFabric.AccountService.ClearPassword(accountInfo.Account);
                            ApiHandlersFabric.AccountService.AccountInfo = null;
                        }
                        break;
                    case AccountProviderType.Outlook:
                        // Outlook mirrors the Google branch: the stored Password travels in the
                        // same GoogleToken.RefreshToken field and is replaced by the returned one
                        // on success.
                        CallbackResult<AccountInfo> outlookResult = await new OutlookAccountProvider().Login(new ProfileInfo()
                            {
                                Account = accountInfo.Account,
                                UserEmail = new UserEmail() {Email = accountInfo.Account},
                                GoogleToken = new GoogleToken() {RefreshToken = accountInfo.Password}
                            });
                        if (outlookResult.Result == CallbackResults.Successful)
                        {
                            accountInfo.Password = outlookResult.ResultObject.Password;
                            accountInfo.Tokens.CookieToken = outlookResult.ResultObject.Tokens.CookieToken;
                            accountInfo.Tokens.SignTokens = outlookResult.ResultObject.Tokens.SignTokens;

                            ApiHandlersFabric.AccountService.AccountInfo = accountInfo;
                            onSuccess(outlookResult.ResultObject.Tokens.CookieToken, accountInfo.Tokens.SignTokens);
                        }
                        else
                        {
                            onFail();

                            PushService.UnsubscribeByEmail(accountInfo.Account);
                            ApiHandlersFabric.AccountService.ClearPassword(accountInfo.Account);
                            ApiHandlersFabric.AccountService.AccountInfo = null;
                        }
                        break;
                    case AccountProviderType.Other:
                    case AccountProviderType.Rambler:
                    case AccountProviderType.Yandex:
                    case AccountProviderType.TeldeRia:
                        {
                            // The password-based providers (Other, Rambler, Yandex, TeldeRia) all
                            // log in through TeldeRiaAccountProvider with account and password.
                            // Only the tokens are replaced; the stored Password stays as it was.
                            CallbackResult<AccountInfo> mailResult = await new TeldeRiaAccountProvider().Login(new ProfileInfo()
                                {
                                    Account = accountInfo.Account,
                                    Password = accountInfo.Password
                                });

                            if (mailResult.Result == CallbackResults.Successful)
                            {
                                accountInfo.Tokens.CookieToken = mailResult.ResultObject.Tokens.CookieToken;
                                accountInfo.Tokens.SignTokens = mailResult.ResultObject.Tokens.SignTokens;

                                ApiHandlersFabric.AccountService.AccountInfo = accountInfo;
                                onSuccess(mailResult.ResultObject.Tokens.CookieToken,
                                    accountInfo.Tokens.SignTokens);
                            }
                            else
                            {
                                // Same cleanup as the other branches: fail, unsubscribe push,
                                // clear the password and drop the current account.
                                onFail();

                                PushService.UnsubscribeByEmail(accountInfo.Account);
                                ApiHandlersFabric.AccountService.ClearPassword(accountInfo.Account);
                                ApiHandlersFabric.AccountService.AccountInfo = null;
                            }
                        }
                        break;
                }
            };

            }
            catch (Exception)
            { 
            }
        }
         

        /// <summary>
        /// Добавить запись с настройками по умолчанию.
        /// Должно отрабатывать только при создании первого аккаунта.
        /// </summary>
        public void TryCreateDefaultPreference()
        {
            // Without a current account there is nothing to attach preferences to, so the method
            // returns.
            AccountInfo accountInfo = ApiHandlersFabric.AccountService.AccountInfo;
            if (accountInfo == null)
                return;


            // настройки уже есть для данного аккаунта
            if (ApiHandlersFabric.AccountService.GetPreferences(accountInfo.Account) != null)
                return;

            
            // Defaults are notifications on, not depersonalized and not all day, with a window
            // from 9:00 to 22:00. The two DateTime values differ only in their hour.
            PreferenceInfo preference = new PreferenceInfo()
            {
                AccountName = accountInfo.Account,
                IsNotificationEnabled = true,
                IsDepersonalizeNotification = false,
                IsNotificationAllday = false,
                NotificationFrom = new DateTime(2000, 1, 1, 9, 0, 0),
                NotificationTill = new DateTime(2000, 1, 1, 22, 0, 0),
            };
            // Once saved, later calls for the same account return at the existing-preferences
            // check.
            ApiHandlersFabric.AccountService.SavePreferences(preference);
        }


        /// <summary>
        /// The order is: make accInfo current, remember it as the last used email, point the cache
        /// at its data, then re-initialize prefetching. A null accInfo is assigned first and then
        /// throws NullReferenceException at accInfo.Account.
        /// </summary>
        public void SwitchAccount(AccountInfo accInfo)
        {
            ApiHandlersFabric.AccountService.AccountInfo = accInfo;
            ApiHandlersFabric.AccountService.SaveLastEmail(accInfo.Account);
            ApiHandlersFabric.CacheHandler.SwitchAccount(accInfo.Account);
            // PrefetchService is created here if a full reset cleared it.
            PrefetchService.InitAccount();
        }

        #endregion

        #region ViewModels

        public ObjectLocator ObjectLocator
        {
            get
            {
                // Recreated on the first read after a full reset.
                return _objectLocator ?? (_objectLocator = new ObjectLocator());
            }
        }

        public ApiHandlersFabric ApiHandlersFabric
        {
            // Built once with the same "mobmail {tag} {version}" string that the reset uses for
            // UserAgent; later resets do not replace it.
            get { return _apiHandlersFabric ?? (_apiHandlersFabric = new ApiHandlersFabric(string.Format("mobmail {0} {1}", WebClientFabric.STATISTICS_MP, App.AppVersion))); }
        }

        public PushService PushService
        {
            get
            {
                // Construction reads MainPageViewModel, which builds the main view model and its
                // dependencies if they do not exist yet.
                return _pushService ?? (_pushService = new PushService(ApiHandlersFabric, MainPageViewModel));
            }
        }

        public SelectServicePageViewModel SelectServicePageViewModel
        {
            get
            {
                // Cached for the locator's lifetime; neither reset mode clears it.
                return _selectServicePageViewModel ?? (_selectServicePageViewModel = new SelectServicePageViewModel());
            }
        }

        public IAccountService AccountService
        {
            get
            {
                // Built independently of ApiHandlersFabric.AccountService, which is what the
                // reset, RenewAuth and SwitchAccount use.
                return _accountService ?? (_accountService = new AccountService());
            }
        }

        public LoginPageViewModel LoginPageViewModel
        {
            get
            {
                // A new instance on every read, each with its own fresh AccountProvidersFactory,
                // so no login state carries over between reads.
                return new LoginPageViewModel(this, ApiHandlersFabric, AccountProvidersFactory);
            }
        }

        public LoginViewModel LoginViewModel
        {
            get
            {
                return new LoginViewModel(this, ApiHandlersFabric);
            }
        }

        public IAccountProvidersFactory AccountProvidersFactory
        {
            // A new factory on every read, wired to this locator and the shared ApiHandlersFabric.
            get { return new AccountProvidersFactory(this, ApiHandlersFabric); }
        }

        public IAccountProvider AccountProvider { get; set; }
        
        public OtherLoginViewModel OtherLoginViewModel
        {
            get
            {
                // Not cached: each read returns a new view model.
                return new OtherLoginViewModel(this, ApiHandlersFabric);
            }
        }

        public SignUpPageViewModel SignUpPageViewModel
        {
            get
            {
                // Not cached: each read returns a new view model.
                return new SignUpPageViewModel(this, ApiHandlersFabric);
            }
        }

        /// <summary>
        /// Главная страница почтового ящика.
        /// Используется для: чтения почты, обновление кеша.
        /// </summary>
        public MainPageViewModel MainPageViewModel
        {
            get
            {
                // Building it pulls in ObjectLocator, PrefetchService, ContactsViewModel,
                // DataLocator and TileService, creating any that are still null. Either reset mode
                // clears it.
                return _mainPageViewModel ?? (_mainPageViewModel = new MainPageViewModel(ApiHandlersFabric, ObjectLocator, PrefetchService, ContactsViewModel, DataLocator, TileService));
            }
        }

        /// <summary>
        /// Модель с готовой сортировкой и фильтрами.
        /// </summary>
        public ContactsViewModel ContactsViewModel
        {
            get
            {
                // Shared by MainPageViewModel and SendMailPageViewModel through this cached field
                // until the next reset.
                return _contactsViewModel ?? (_contactsViewModel = new ContactsViewModel(ApiHandlersFabric));
            }
        }
 
        /// <summary>
        /// Модель прочтения письма.
        /// </summary>
        public ReadMailPageViewModel ReadMailPageViewModel
        {
            get
            {
                // Receives the MainPageViewModel that is current when it is built; both are
                // cleared together on every reset.
                return _readMailPageViewModel ?? (_readMailPageViewModel = new ReadMailPageViewModel(ObjectLocator, ApiHandlersFabric, PrefetchService, MainPageViewModel));
            }
        }

        /// <summary>
        /// Модель экрана настроек.
        /// </summary>
        public PreferenceViewModel PreferenceViewModel
        {
            get
            {
                // Arguments are evaluated left to right. Reading PushService may already create
                // MainPageViewModel, and the next argument then returns that same cached instance.
                return _preferenceViewModel ?? (_preferenceViewModel = new PreferenceViewModel(ApiHandlersFabric, PushService, MainPageViewModel, TileService));
            }
        }

        /// <summary>
        /// Модель страницы для отправки и создания писем
        /// Используется для: Создание нового письма, ответить на письмо, переслать письмо.
        /// </summary>
        public WriteMailPageViewModel SendMailPageViewModel
        {
            get
            {
                // Uses the cached ContactsViewModel, the same instance MainPageViewModel received,
                // until a reset.
                return _sendMailPageViewModel ?? (_sendMailPageViewModel = new WriteMailPageViewModel(ObjectLocator, ApiHandlersFabric, ContactsViewModel));
            }
        }

        /// <summary>
        /// Страница просмотра фотографий.
        /// </summary>
        public ImageBrowserPageViewModel ImageBrowserPageViewModel
        {
            get
            {
                // Kept across a partial reset and rebuilt after a full one.
                return _imageBrowserPageViewModel ?? (_imageBrowserPageViewModel = new ImageBrowserPageViewModel(ObjectLocator));
            }
        }

        /// <summary>
        /// Просмотр содержимого на почтовых папках.
        /// </summary>
        public MessageBoxes.FolderLoginViewModel FolderLoginViewModel
        {
            get
            {
                // A new instance on every read, not cached.
                return new MessageBoxes.FolderLoginViewModel(ObjectLocator, ApiHandlersFabric);
            }
        }

        /// <summary>
        /// Страница профиля.
        /// </summary>
        public ProfilePageViewModel ProfilePageViewModel
        {
            get
            {
                // A new instance on every read, not cached.
                return new ProfilePageViewModel(ObjectLocator, ApiHandlersFabric);
            }
        }

        /// <summary>
        /// Класс отвечает за предобработку проверки почты в фоновом режиме.
        /// </summary>
        public PrefetchService PrefetchService
        {
            get
            {
                // Shared by MainPageViewModel, ReadMailPageViewModel and SwitchAccount until a
                // full reset clears it.
                return _prefetchService ?? (_prefetchService = new PrefetchService(ApiHandlersFabric));
            }
        }
        
        /// <summary>
        /// Класс отвечает за сохранение и извлечение данных.
        /// </summary>
        public IDataLocator DataLocator
        {
            get
            {
                // Cleared only by a full reset; MainPageViewModel receives it at construction.
                return _dataLocator ?? (_dataLocator = new DataLocator(ApiHandlersFabric));
            }
        }

        /// <summary>
        /// Класс отвечает за обновление данных и рисование плиток.
        /// </summary>
        public TileService TileService
        {
            get
            {
                // Cached for the locator's lifetime, since neither reset mode clears it.
                return _tileService ?? (_tileService = new TileService());
            }
        }
        

        #endregion

    }



}
