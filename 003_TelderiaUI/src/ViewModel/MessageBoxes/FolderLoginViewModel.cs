/*
 * Drives the password prompt for a folder that requires login. The folder is taken from the
 * ObjectLocator at construction, and Login sends the password through a FolderLoginGetter. The
 * outcome is reported to the owner through OnResultGet, as LoggedIn or Cancel. A rejected password
 * is cleared and ShowErrorCredentials is set instead of raising the event.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using Telderia.Api;
using Telderia.Api.Callbacks;
using Telderia.Api.Getters;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Telderia.UI.Model;
using Telderia.UI.Services;
using Telderia.UI.ViewModel.Page;
using Toolkit.Extensions;
using Toolkit.Services;

namespace Telderia.UI.ViewModel.MessageBoxes {
    public class FolderLoginViewModel : BaseLoginViewModel {
        private readonly Folder _folder;
        private readonly ApiHandlersFabric _handlersFabric;
        public event System.Action<LoginMessageBoxResult> OnResultGet;

        /// <summary>
        /// The parameterless form resolves both dependencies from App.Locator.
        /// </summary>
        public FolderLoginViewModel() : this(App.Locator.ObjectLocator, App.Locator.ApiHandlersFabric) {
        }

        public FolderLoginViewModel(ObjectLocator objectLocator, ApiHandlersFabric handlersFabric) {
            _handlersFabric = handlersFabric;
            _folder = objectLocator.Get<Folder>();

            // Runs on the dispatcher. When IsEmpty reports the password as empty, the
            // empty-password error is shown and no request is sent.
            Login = new NetworkCommand(() => Deployment.Current.Dispatcher.BeginInvoke(() => {
                if (!Password.IsEmpty()) {
                    InProgress = true;
                    var accountInfo = _handlersFabric.AccountService.AccountInfo;
                    new FolderLoginGetter().FolderLoginAsync(RequestContext.UiFolders, new FolderLoginParameters { Tokens = accountInfo.Tokens, Folder = _folder, Password = Password }, FolderLoginCallback);
                }
                else ShowErrorEmptyPassword = true;
            }));

            // Focusing the password box clears both error flags, so the messages disappear as soon
            // as the user starts retyping.
            PasswordGotFocus = new DelegateCommand(() => {
                ShowErrorCredentials = false;
                ShowErrorEmptyPassword = false;
            });

            Cancel = new DelegateCommand(() => OnResultGet.Invoke(new LoginMessageBoxResult { Cancel = true }));
        }

        private void FolderLoginCallback(CallbackResult<FolderLoginCallback> result) {
            InProgress = false;
            // A no-network result shows the network message and then ends, like every other result
            // that is not Successful, leaving the prompt open without raising OnResultGet.
            if (result.Result == CallbackResults.NoNetwork) App.ShowNetworkUnavailable();
            if (result.Result != CallbackResults.Successful) return;
            if (result.ResultObject.Result) Deployment.Current.Dispatcher.BeginInvoke(() => OnResultGet.Invoke(new LoginMessageBoxResult { LoggedIn = true }));
            else Deployment.Current.Dispatcher.BeginInvoke(() => {
                Password = string.Empty;
                // Password is a plain property in the base class, so its change is announced here
                // by name.
                RaisePropertyChanged("Password");
                ShowErrorCredentials = true;
            });
        }

        #region Commands

        public ICommand Cancel { get; set; }
        public ICommand Login { get; set; }
        public ICommand PasswordGotFocus { get; set; }
        #endregion


    }
}
