/*
 * Drives the settings pages: the account list, per-account notification and signature preferences,
 * common appearance preferences, and logging an account out. GoToAccount loads the PreferenceInfo
 * for SelectedAccount and copies it into the bindable properties, and GoToAppearance does the same
 * with the CommonPreference; SavePreference and SaveAppearance copy the properties back and
 * persist them through AccountService. Because the save commands work on _preferenceInfo and
 * _commonPreference, each needs its matching GoTo command to have run first. Logout asks the user
 * to confirm, calls the server, then on the UI thread removes the account and either switches to
 * another one or returns the app to the service-selection page.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Telderia.Api;
using Telderia.Api.Network;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.Services;
using Microsoft.Phone.Controls;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using System.Linq;

namespace Telderia.UI.ViewModel.Page
{
    public partial class PreferenceViewModel : NotificationObject
    {
        /// <summary>
        /// предпочтения
        /// </summary>
        private PreferenceInfo _preferenceInfo;
        /// <summary>
        /// общие предпочтения
        /// </summary>
        private CommonPreference _commonPreference;
        private readonly ApiHandlersFabric _handlersFabric;
        private readonly PushService _pushService;
        private string _signBody;
        private bool _isTileTransparent;
        private TileService _tileService;
        /// <summary>
        /// Filled only by the Load command; GoToExit removes entries from it.
        /// </summary>
        private ObservableCollection<AccountInfo> _accounts;
        private string _account;

        public PreferenceViewModel(ApiHandlersFabric handlersFabric, PushService pushService,
                                   MainPageViewModel mainPageViewModel, TileService tileService)
        {
            _handlersFabric = handlersFabric;
            _pushService = pushService;
            _tileService = tileService;

           // Account shows the current account's name; the CurrentAccountChanged handler keeps it
           // in step afterwards.
           if (_handlersFabric.AccountService.AccountInfo != null)
               Account = _handlersFabric.AccountService.AccountInfo.Account;

            _handlersFabric.AccountService.CurrentAccountChanged += AccountService_CurrentAccountChanged;

            // перейти к аккаунту
            GoToAccount = new DelegateCommand(() =>
                                                  {
                                                      //  взять предпочтения по этому аккаунту
                                                      _preferenceInfo = _handlersFabric.AccountService.GetPreferences(SelectedAccount.Account);
                                                      // The properties are filled before navigating, so
                                                      // the account page opens with this account's values.
                                                      NavigatedToNotifications();
                                                      NavigatedToSign();

                                                      PageNavigationHelper.ShowPreferencePage(PageNavigationHelper.NavigationPreferencePage.Account);
                                                  });
            // перейти к аккаунтам
            GoToAccounts = new DelegateCommand(() => PageNavigationHelper.ShowPreferencePage(PageNavigationHelper.NavigationPreferencePage.Accounts));
            // перейти к подписи
            GoToSign = new DelegateCommand(() => PageNavigationHelper.ShowPreferencePage(PageNavigationHelper.NavigationPreferencePage.Sign));
            // перейти к уведомлениям
            GoToNotification = new DelegateCommand(() => PageNavigationHelper.ShowPreferencePage(PageNavigationHelper.NavigationPreferencePage.Notification));

            // перейти к внешности
            GoToAppearance = new DelegateCommand(
                () =>
                    {
                        // A null result falls back to a new CommonPreference;
                        // NavigatedToAppearance then treats its unset avatar and snippet flags as
                        // true.
                        _commonPreference = _handlersFabric.AccountService.GetCommonPreferences() ??
                                            new CommonPreference();
                        NavigatedToAppearance();
                        PageNavigationHelper.ShowPreferencePage(PageNavigationHelper.NavigationPreferencePage.Appearance);
                    });
            GoToAbout = new DelegateCommand(
                () => PageNavigationHelper.ShowPreferencePage(PageNavigationHelper.NavigationPreferencePage.About));

            // GoToExit logs out the given account; its end action runs only when other accounts
            // remain, and then refreshes the shown name and drops the account from Accounts.
            GoToExit = new DelegateCommand<AccountInfo>(
                accountInfo => 
                {
                    Logout(accountInfo,
                        () =>
                        {
                            // Runs after Logout has removed the account and, if it was the current
                            // one, switched to the first account that remains.
                            Account = _handlersFabric.AccountService.AccountInfo.Account;

                            Accounts.Remove(accountInfo);
                        });
                });

            SaveNotifications = new DelegateCommand(() =>
                                                        {
                                                            // распарсить время в даты
                                                            string error;
                                                            // The From/Till times are checked only when
                                                            // notifications are not all day; a failure is shown
                                                            // through ErrorNotificationAppear with the returned
                                                            // message, and nothing is stored here.
                                                            if (!IsNotificationAllday &&
                                                                !TimerValueFixer.FixTimerValues(NotificationFrom,
                                                                                                NotificationTill,
                                                                                                out error))
                                                                ErrorNotificationAppear(error);
                                                        });
            SaveSign = new DelegateCommand(() =>
                                               {
                                                  // The signature is written only to _preferenceInfo
                                                  // in memory; SavePreference persists it.
                                                  _preferenceInfo.AccountName = SelectedAccount.Account;
                                                  // If the user left the default text
                                                  // Strings.MailSign, null is stored, so
                                                  // NavigatedToSign shows the default again and a
                                                  // stored null always means the default signature.
                                                  _preferenceInfo.SignBody = SignBody.Equals(Strings.MailSign) ?
                                                  null : SignBody;

                                               });
            SaveAppearance = new DelegateCommand(
                () =>
                    {
                        _commonPreference.MailListShowAvatars = ShowAvatars;
                        _commonPreference.MailListShowSnippets = ShowSnippets;
                        _commonPreference.IsTileTransparent = IsTileTransparent;

                        _handlersFabric.AccountService.SaveCommonPreferences(_commonPreference);

                        // The two flags map to one mail view: avatars and snippets give FullView,
                        // snippets only NoAvatar, avatars only NoSnippet, neither Compact; exactly
                        // one of the four checks matches.
                        if (ShowAvatars && ShowSnippets)
                            mainPageViewModel.MailView = MailView.FullView;

                        if (!ShowAvatars && ShowSnippets)
                            mainPageViewModel.MailView = MailView.NoAvatar;

                        if (ShowAvatars && !ShowSnippets)
                            mainPageViewModel.MailView = MailView.NoSnippet;

                        if (!ShowAvatars && !ShowSnippets)
                            mainPageViewModel.MailView = MailView.Compact;
                    });
            SavePreference = new DelegateCommand(() =>
                                                     {
                                                         // SaveSign runs first so the signature goes into the
                                                         // same SavePreferences call.
                                                         SaveSign.Execute(null);
                                                         _preferenceInfo.AccountName = SelectedAccount.Account;

                                                         // The tile counter is refreshed only when the
                                                         // notification flag actually changed.
                                                         if (_preferenceInfo.IsNotificationEnabled != IsNotificationEnabled)
                                                         {
                                                             _preferenceInfo.IsNotificationEnabled = IsNotificationEnabled;

                                                             mainPageViewModel.UpdateTileCounter();
                                                         }

                                                         _preferenceInfo.IsDepersonalizeNotification = IsDepersonalizeNotification;

                                                         _preferenceInfo.IsNotificationAllday = IsNotificationAllday;
                                                         _preferenceInfo.NotificationFrom = NotificationFrom;
                                                         _preferenceInfo.NotificationTill = NotificationTill;

                                                         _handlersFabric.AccountService.SavePreferences(
                                                             _preferenceInfo);

                                                         // After saving, the push subscription follows the
                                                         // flag: enabling calls ProcessToastSubscription,
                                                         // disabling unsubscribes SelectedAccount.
                                                         if (_preferenceInfo.IsNotificationEnabled)
                                                         {
                                                             _pushService.ProcessToastSubscription();                                                             
                                                         }
                                                         else
                                                         {
                                                             _pushService.UnsubscribeFromPushToast(SelectedAccount);
                                                         }

                                                         PageNavigationHelper.GoBack(null);
                                                     });

            // Unlike SaveAppearance, ChangeTileColor updates the tile and saves the common
            // preferences at once; it uses the _commonPreference loaded by GoToAppearance.
            ChangeTileColor =
                new DelegateCommand(
                    () =>
                        {
                            _tileService.UpdateColorIconicTile(IsTileTransparent);

                            _commonPreference.IsTileTransparent = IsTileTransparent;

                            _handlersFabric.AccountService.SaveCommonPreferences(_commonPreference);
                        });

            LogoutAccount = new DelegateCommand<AccountInfo>(accountInfo =>
            {
                Logout(accountInfo, () => PageNavigationHelper.GoBack(null));
            });

            // Takes a snapshot of AccountService.Accounts into a new collection and raises the
            // Accounts change notification through the setter.
            Load = new DelegateCommand(() => { Accounts = new ObservableCollection<AccountInfo>(_handlersFabric.AccountService.Accounts); });
        }

        /// <summary>
        /// Cancelling the confirmation returns without a server call, and a reply whose
        /// ResultObject is false changes nothing; endAction runs only when at least one account
        /// remains after removal.
        /// </summary>
        private void Logout(AccountInfo accountInfo, Action endAction)
        {
            if (MessageBox.Show(Strings.WarningLogout, string.Empty, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                return;

            _handlersFabric.LogoutSender.Logout(RequestContext.UiSettings, accountInfo,
                                                result =>
                                                    {
                                                        if(result.ResultObject)
                                                        {
                                                            // The rest runs on the UI dispatcher because it
                                                            // touches locator view models, the tile and page
                                                            // navigation.
                                                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                                {
                                                                     // When the current account is logged out, avatar
                                                                     // preloading and the prefetcher are stopped before
                                                                     // the account goes away.
                                                                     if (_handlersFabric.AccountService.AccountInfo.Equals(accountInfo))
                                                                     {
                                                                         // если выходим из текущего аккаунта, остановить фоновые загрузки
                                                                         App.Locator.ContactsViewModel.StopPreloadingAvatars();
                                                                         App.Locator.PrefetchService.StopPrefetcher();
                                                                     }
                                                                     // отписангие от уведомлений и удаление аккаунта
                                                                     App.Locator.PushService.UnsubscribeFromPushToast(accountInfo);
                                                                     // The push subscription is dropped before the
                                                                     // account is removed from the service.
                                                                     _handlersFabric.AccountService.RemoveAccount(accountInfo.Account);

                                                                     // если есть хоть 1 аккаунт, то перейти на него
                                                                     var accounts = _handlersFabric.AccountService.Accounts;
                                                                     // With accounts left the app stays on the settings
                                                                     // flow; with none it falls through to clearing the
                                                                     // current account, resetting the locator, zeroing
                                                                     // the tile counter and showing the service-selection
                                                                     // page.
                                                                     if (accounts.Count != 0)
                                                                     {
                                                                         // Checked again after removal: if the removed
                                                                         // account was current, the first remaining one
                                                                         // becomes current, e.g. logging out B from A, B, C
                                                                         // makes A current.
                                                                         if (_handlersFabric.AccountService.AccountInfo.Equals(accountInfo))
                                                                         {
                                                                             // Установить следущий аккаунт как текущий
                                                                             App.Locator.SwitchAccount(
                                                                                 accounts.FirstOrDefault());
                                                                         }

                                                                         // Обновить счетчик
                                                                         App.Locator.MainPageViewModel.UpdateTileCounter();
                                                                         // The caller's end action, e.g. GoToExit's list
                                                                         // update or LogoutAccount's GoBack, then return so
                                                                         // the no-accounts branch is skipped.
                                                                         endAction();
                                                                         return;
                                                                     }

                                                                     // обнулить текущий аккаунт
                                                                     _handlersFabric.AccountService.AccountInfo = null;
                                                                     // переинициализировать локатор
                                                                     App.Locator.ResetViewModelLocator(true);
                                                                     // обнулить счетчик
                                                                     App.Locator.TileService.SetCounter(0);
                                                                     // перейти на страницу входа
                                                                     PageNavigationHelper.ShowSelectServicePage();
                                                                 });
                                                        }
                                                    });
        }

        /// <summary>
        /// Текущий аккаунт изменился
        /// </summary>
        void AccountService_CurrentAccountChanged()
        {
            // A switch to no account leaves Account showing the previous name.
            if (_handlersFabric.AccountService.AccountInfo != null)
                Account = _handlersFabric.AccountService.AccountInfo.Account;
        }

        /// <summary>
        /// Set by the view; GoToAccount, SaveSign and SavePreference dereference it.
        /// </summary>
        public AccountInfo SelectedAccount { get; set; }

        public ObservableCollection<AccountInfo> Accounts
        {
            get { return _accounts; }
            set
            {
                _accounts = value;
                RaisePropertyChanged("Accounts");
            }
        }

        /// <summary>
        /// Данные для закладки "Уведомления"
        /// </summary>
        public void NavigatedToNotifications()
        {
            // Copies the loaded preferences into the bindable properties; _preferenceInfo must
            // already be loaded.
            IsNotificationEnabled = _preferenceInfo.IsNotificationEnabled;
            IsDepersonalizeNotification = _preferenceInfo.IsDepersonalizeNotification;

            IsNotificationAllday = _preferenceInfo.IsNotificationAllday;
            NotificationFrom = _preferenceInfo.NotificationFrom;
            NotificationTill = _preferenceInfo.NotificationTill;
        }

        public void NavigatedToSign()
        {
            // A stored null signature is shown as the default text.
            SignBody = _preferenceInfo.SignBody ?? Strings.MailSign;
        }

        public void NavigatedToAppearance()
        {
            // Null flags mean never set, so avatars and snippets start switched on.
            ShowAvatars = _commonPreference.MailListShowAvatars ?? true;
            ShowSnippets = _commonPreference.MailListShowSnippets ?? true;
            IsTileTransparent = _commonPreference.IsTileTransparent;
        }

        // переходы
        public ICommand GoToAccount { get; set; }
        public ICommand GoToAccounts { get; set; }
        public ICommand GoToSign { get; set; }
        public ICommand GoToNotification { get; set; }
        public ICommand GoToAppearance { get; set; }
        public ICommand GoToAbout { get; set; }
        public ICommand GoToExit { get; set; }

        // сохранение
        public ICommand SaveNotifications { get; set; }
        public ICommand SaveSign { get; set; }
        public ICommand SaveAppearance { get; set; }
        public ICommand SavePreference { get; set; }
        public ICommand ChangeTileColor { get; set; }
        public ICommand LogoutAccount { get; set; }

        public ICommand Load { get; set; }

        public string Account
        {
            get { return _account; }
            set
            {
                _account = value;
                // Raises a change notification, so the shown account name follows
                // CurrentAccountChanged and GoToExit.
                RaisePropertyChanged("Account");
            }
        }

        // уведомления
        public bool IsNotificationEnabled { get; set; }
        /// <summary>
        /// These raise no change notification; the NavigatedTo methods fill them before the page is
        /// shown.
        /// </summary>
        public bool IsDepersonalizeNotification { get; set; }
        public bool IsNotificationAllday { get; set; }
        public DateTime NotificationFrom { get; set; }
        public DateTime NotificationTill { get; set; }

        // подпись
        public string SignBody
        {
            get { return _signBody; }
            set
            {
                // Raises no change notification; NavigatedToSign sets it before navigating to the
                // account page.
                _signBody = value;
            }
        }

        // внешность
        public bool ShowAvatars { get; set; }
        public bool ShowSnippets { get; set; }
        public bool IsTileTransparent
        {
            get { return _isTileTransparent; }
            set
            {
                _isTileTransparent = value;
                // Raises a change notification, so a toggle bound to it updates when
                // NavigatedToAppearance sets it.
                RaisePropertyChanged("IsTileTransparent");
            }
        }

    }
}
