/*
 * Drives the mail login form and the logout flow. Focus commands show one suggestion panel
 * (corporate, the mail domain, or a generic list) and clear error flags. Leaving the email field
 * without an '@' appends a default domain. LogOut asks for confirmation and sends a logout
 * request; on a successful reply it updates accounts on the UI thread, either switching to a
 * remaining account or, when none are left, resetting the app to service selection. ShowLastEmail
 * and ClearLastEmail prefill or forget the remembered address.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Phone.Tasks;
using Microsoft.Practices.Prism.Commands;
using Telderia.Api;
using Telderia.Api.Network;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.Services;
using DorvaTec;

namespace Telderia.UI.ViewModel.Page
{
    public class LoginViewModel : BaseLoginViewModel
    {
        private readonly ViewModelLocator _locator;
        private readonly ApiHandlersFabric _apiHandlerFabric;

        private LoginWebClient _loginWebClient;

        private bool _focusOnRoot;
        private bool _focusOnPassword;
        private string _password;
        private bool _showErrorLogin;

        /// <summary>
        /// All suggestion panels start hidden until the email field gets focus.
        /// </summary>
        public LoginViewModel(ViewModelLocator locator, ApiHandlersFabric apiHandlerFabric)
        {
            _locator = locator;
            _apiHandlerFabric = apiHandlerFabric;
            ShowCorpMail = false;
            ShowMailList = false;
            ShowUaMail = false;

            // Opens the password reminder page in the phone's browser rather than inside the app.
            RecoverPassword = new DelegateCommand(() => new WebBrowserTask { Uri = new Uri("https://m.webpost.example/cgi-bin/passremind")}.Show());

            // Picks one panel by priority. An address containing CorpQualifier shows the corporate
            // panel; otherwise one containing MailQualifier shows the mail panel; otherwise the
            // generic list appears. With a null Email no panel is shown, but the login error is
            // still cleared.
            EmailGotFocus = new DelegateCommand(() =>
                {
                    ShowErrorLogin = false;

                    if (Email != null)
                    {
                        if (Email.Contains(CorpQualifier))
                        {
                            ShowCorpMail = true;
                            return;
                        }

                        if (Email.Contains(MailQualifier))
                        {
                            ShowUaMail = true;
                            return;
                        }

                        ShowMailList = true;
                    }
                });

            EmailLostFocus = new DelegateCommand(() =>
                {
                    if (!String.IsNullOrEmpty(Email) && Email.IndexOf('@') == -1)
                    {
                        Email += "@webpost.example";
                        RaisePropertyChanged("Email");
                    }

                    ShowMailList = false;
                    ShowCorpMail = false;
                    ShowUaMail = false;
                });

            // Entering the password clears both password errors and hides the mail panel, which
            // may still be open from the email field.
            PasswordGotFocus =  new DelegateCommand(() =>
                {
                    ShowErrorEmptyPassword = false;
                    ShowErrorCredentials = false; 
                    ShowUaMail = false;
                });

            SignUp = new DelegateCommand(PageNavigationHelper.ShowSignUpPage);
        }

        public event Action<AccountInfo> AccountInfoFulled;

        public ICommand LoginCommand { get; set; }

        public ICommand Cancel { get; set; }

        public ICommand RecoverPassword { get; set; }

        public ICommand EmailGotFocus { get; set; }

        public ICommand EmailLostFocus { get; set; }

        public ICommand PasswordGotFocus { get; set; }

        public ICommand Load { get; set; }

        public ICommand BackKeyPress { get; set; }

        public ICommand SignUp { get; set; }

        public bool FocusOnRoot
        {
            get { return _focusOnRoot; }
            set
            {
                _focusOnRoot = value;
                RaisePropertyChanged("FocusOnRoot");
            }
        }

        public bool FocusOnPassword
        {
            get { return _focusOnPassword; }
            set
            {
                _focusOnPassword = value;
                RaisePropertyChanged("FocusOnPassword");
            }
        }

        /// <summary>
        /// A non-empty password hides both password errors, while clearing the field leaves them as
        /// they were. No change notification is raised for Password itself.
        /// </summary>
        public override string Password
        {
            get { return _password; }
            set
            {
                _password = value;

                if (!String.IsNullOrEmpty(_password))
                {
                    ShowErrorCredentials = false;
                    ShowErrorEmptyPassword = false;
                }
            }
        }

        public bool ShowErrorLogin
        {
            get { return _showErrorLogin; }
            set
            {
                _showErrorLogin = value;
                RaisePropertyChanged("ShowErrorLogin");
            }
        }


        /// <summary>
        /// Cancel on the confirmation aborts before any request is sent. The callback acts only
        /// when ResultObject is true, and all follow-up work is passed to the UI dispatcher because
        /// it touches view models, tiles and navigation.
        /// </summary>
        public void LogOut(AccountInfo accountInfo)
        {
            var result = MessageBox.Show(Strings.WarningLogout, String.Empty, MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            _apiHandlerFabric.LogoutSender.Logout(RequestContext.Internal,
                                                 accountInfo,
                                                 res =>
                                                     {
                                                         if (res.ResultObject)
                                                         {
                                                             Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                                                                           {
                                                                                                               // Avatar preloading and prefetching serve the active
                                                                                                               // account. They are stopped only when that account
                                                                                                               // is the one logging out, and this happens before it
                                                                                                               // is removed.
                                                                                                               if (_apiHandlerFabric.AccountService.AccountInfo.Equals(accountInfo))
                                                                                                               {
                                                                                                                   _locator.ContactsViewModel.StopPreloadingAvatars();
                                                                                                                   _locator.PrefetchService.StopPrefetcher();
                                                                                                               }

                                                                                                               _locator.PushService.UnsubscribeFromPushToast(accountInfo);

                                                                                                               _apiHandlerFabric.AccountService.RemoveAccount(accountInfo.Account);
                                                                                                               var accounts = _apiHandlerFabric.AccountService.Accounts;
                                                                                                               // When other accounts remain, the entry is dropped
                                                                                                               // from the main page list. If the current account
                                                                                                               // still equals the one logged out, the first
                                                                                                               // remaining account becomes active and the main list
                                                                                                               // reopens with history cleared; otherwise only the
                                                                                                               // tile counter is refreshed.
                                                                                                               if (accounts.Count > 0)
                                                                                                               {
                                                                                                                   _locator.MainPageViewModel.Accounts.Remove(_locator.MainPageViewModel.Accounts.SingleOrDefault(x => x.Account.Equals(accountInfo.Account)));

                                                                                                                   if (_apiHandlerFabric.AccountService.AccountInfo.Equals(accountInfo))
                                                                                                                   {
                                                                                                                       _locator.SwitchAccount(accounts.FirstOrDefault());

                                                                                                                       PageNavigationHelper.ShowMainListPage(false, PageNavigationHelper.NavigateMethod.NavigateAndClear, true);
                                                                                                                   }
                                                                                                                   else
                                                                                                                   {
                                                                                                                       _locator.MainPageViewModel.UpdateTileCounter();
                                                                                                                   }
                                                                                                               }
                                                                                                               else 
                                                                                                               {
                                                                                                                   // The last account is gone: clear the current
                                                                                                                   // account, reset the locator, set the tile counter
                                                                                                                   // to 0 and return to service selection.
                                                                                                                   _apiHandlerFabric.AccountService.AccountInfo = null;

                                                                                                                   _locator.ResetViewModelLocator(true);

                                                                                                                   _locator.TileService.SetCounter(0);
                                                                                                                   
                                                                                                                   PageNavigationHelper.ShowSelectServicePage();
                                                                                                               }
                                                                                                           });
                                                         }
                                                     });
        }

        /// <summary>
        /// Prefills the email field and hides every suggestion panel, so the prefilled address does
        /// not open a list.
        /// </summary>
        public void ShowLastEmail(string email)
        {
            Email = email;
            RaisePropertyChanged("Email");
            ShowCorpMail = false;
            ShowMailList = false;
            ShowUaMail = false;
        }

        /// <summary>
        /// The stored last email is forgotten only when the field is empty, so an address still in
        /// the field stays remembered.
        /// </summary>
        public void ClearLastEmail()
        {
            if (String.IsNullOrEmpty(Email))
            {
                _apiHandlerFabric.AccountService.ClearLastEmailInfo();
            }
        }
    }
}
