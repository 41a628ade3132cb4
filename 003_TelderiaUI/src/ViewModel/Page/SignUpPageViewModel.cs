/*
 * Drives the sign-up page: it fetches captcha tokens and an image when the page opens, collects
 * the form fields and sends them as one sign-up request. The steps are chained by callbacks.
 * NavigatedTo requests captcha info, its callback stores the tokens and requests the image, and
 * Register sends the form with those tokens. After a successful sign-up, the new mailbox is signed
 * in with the same address and password, added and switched to, and the main list opens. A failed
 * attempt shows the error and fetches a new captcha, and pressing back during a send cancels it
 * and keeps the page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telderia.Api;
using Telderia.Api.Getters;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Api.Senders;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.Services;
using Microsoft.Practices.Prism.Commands;
using DorvaTec;
using Toolkit.UI.Triggers;


namespace Telderia.UI.ViewModel.Page
{
    public class SignUpPageViewModel : BaseLoginViewModel
    {
        /// <summary>
        /// Anchored with $, so an address passes only if it ends in "@" plus exactly one of these
        /// domains; EmailLostFocus checks against it.
        /// </summary>
        private const string DomainRegex = @"@(alpha\.example|beta\.example|gamma\.example|delta\.example|corp\.alpha\.example)$";
        private readonly ViewModelLocator _locator;
        private readonly ApiHandlersFabric _apiHandlersFabric;
        private readonly CaptchaGetter _signUpInfoGetter;
        private CaptchaTokens _captchaTokens;
        private bool _backWasPressed;
        private SignUpSender register;
        private bool _scrollOnTop;

        public SignUpPageViewModel(ViewModelLocator locator, ApiHandlersFabric apiHandlersFabric)
        {
            _locator = locator;
            _apiHandlersFabric = apiHandlersFabric;
            _signUpInfoGetter = new CaptchaGetter();
            register = new SignUpSender();
            Birthday = DateTime.Now - TimeSpan.FromDays(1);
            IsMaleGender = true;
            var tempSecrets = new List<string>
                {
                Strings.SignUp_SecretQuestion_1,
                Strings.SignUp_SecretQuestion_2,
                Strings.SignUp_SecretQuestion_3,
                Strings.SignUp_SecretQuestion_4,
                Strings.SignUp_SecretQuestion_5,
                Strings.SignUp_SecretQuestion_6,
                Strings.SignUp_SecretQuestion_7,
                Strings.SignUp_SecretQuestion_8,
                Strings.SignUp_SecretQuestion_9,
                Strings.SignUp_SecretQuestion_A,
                Strings.SignUp_SecretQuestion_B,
                Strings.SignUp_SecretQuestion_C,
                Strings.SignUp_SecretQuestion_D,
                Strings.SignUp_SecretQuestion_E,
                Strings.SignUp_SecretQuestion_F,
                };


            // Draws five distinct questions from the fifteen. Each pick is removed, so the bound
            // passed to Next shrinks from 15 through 14, 13 and 12 to 11. The draw order becomes
            // the list order, and the first question drawn is the default Secret.
            SecretQuestions = new List<string>();
            var rand = new Random();
            for (int i = 0; i < 5; i++)
            {
                var idx = rand.Next(tempSecrets.Count);
                SecretQuestions.Add(tempSecrets[idx]);
                tempSecrets.RemoveAt(idx);
            }

            Secret = SecretQuestions[0];


            Register = new NetworkCommand(() =>
                {
                    // The whole command body runs on the dispatcher, so validation and the error
                    // display happen on the UI thread.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            if (!ValidationCredentials())
                            {
                                ShowErrorCredentials = true;
                                ShowErrorMessage(Strings.SignUp_Error_Default);
                                return;
                            }
                            InProgress = true;
                            _backWasPressed = false;
                            register.SingUpSendAsync(RequestContext.UiReg, new SignUpParameters
                                {
                                    Birthday = Birthday,
                                    Captcha = CaptchaAnswer,
                                    Domain = Email == null ? string.Empty : Email.Split('@')[1],
                                    FirstName = Name,
                                    LastName = LastName,
                                    Password = Password,
                                    SecretAnswer = Answer,
                                    SecretQuestion = Secret == null ? SecretQuestions[0] : Secret,
                                    Tokens = _captchaTokens,
                                    UserName = Email == null ? string.Empty : Email.Split('@')[0],
                                    IsMaleGender = IsMaleGender
                                }, SignUpSendCallback);
                        });
                });

            ErrorLostFocus = new DelegateCommand(() =>
                {
                    ShowErrorSignUp = false;
                    RaisePropertyChanged(() => ShowErrorSignUp);
                });

            // When the field loses focus, non-empty text that does not end in a listed domain
            // makes the command call UpdateEmail with "@alpha.example". The suggestion list is
            // hidden either way.
            EmailLostFocus = new DelegateCommand(() =>
                {
                    if (!string.IsNullOrEmpty(Email) && !Regex.IsMatch(Email, DomainRegex))
                    {
                        UpdateEmail("@alpha.example");
                    }
                    ShowMailList = false;
                });
            // The list opens for any non-null text, including an empty string.
            EmailGotFocus = new DelegateCommand(() =>
                {
                    if (Email != null)
                    {
                        ShowMailList = true;
                    }
                });
            // While a send is running, back cancels it and sets _backWasPressed so the failing
            // callback stays silent. It also cancels the navigation, so the page stays. When
            // nothing is running, the back press goes through unchanged.
            BackKeyPress = new DelegateCommand<ExtendedCommandParameter>(x =>
                {
                    if (InProgress)
                    {
                        _backWasPressed = true;
                        register.SignUpCancelAsync();

                        ((CancelEventArgs)x.EventArgs).Cancel = true;
                    }

                });
        }

        /// <summary>
        /// The no-network branch shows its message and goes back through the dispatcher. On success
        /// the tokens are kept for the next Register and the image is fetched from their link.
        /// Other results do nothing, so no new captcha is shown.
        /// </summary>
        private void CaptchaGetCallback(CallbackResult<CaptchaTokens> callbackResult)
        {
            if (callbackResult.Result == CallbackResults.NoNetwork)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show(Strings.Error_NoConnection, string.Empty, MessageBoxButton.OK);
                        PageNavigationHelper.GoBack(null);
                    });
            }

            if (callbackResult.Result == CallbackResults.Successful)
            {
                _captchaTokens = callbackResult.ResultObject;
                _signUpInfoGetter.GetCaptchaImageAsync(RequestContext.UiReg, GetCaptchaImage,
                                                       callbackResult.ResultObject.ImageLink.AbsoluteUri);
            }
        }

        /// <summary>
        /// Any result other than success, not only no-network, shows the connection message and
        /// leaves the page. On success the bytes are decoded into a BitmapImage, and the change to
        /// Captcha, which has no notifying setter, is raised by hand.
        /// </summary>
        private void GetCaptchaImage(CallbackResult<byte[]> callbackResult)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (callbackResult.Result == CallbackResults.Successful)
                    {
                        var image = new BitmapImage();
                        using (var stream = new MemoryStream(callbackResult.ResultObject, true))
                        {
                            image.SetSource(stream);
                        }
                        Captcha = image;
                        RaisePropertyChanged("Captcha");
                        return;
                    }
                    MessageBox.Show(Strings.Error_NoConnection, string.Empty, MessageBoxButton.OK);
                    PageNavigationHelper.GoBack(null);
                });
        }

        public string Name { get; set; }
        public string LastName { get; set; }
        public DateTime Birthday { get; set; }
        public string Secret { get; set; }
        public List<string> SecretQuestions { get; set; }
        public string Answer { get; set; }
        public string Error { get; set; }
        public bool ShowErrorSignUp { get; set; }
        public bool IsMaleGender { get; set; }

        /// <summary>
        /// Derived from Error on each read and never raised as changed itself.
        /// </summary>
        public bool IsError
        {
            get { return !string.IsNullOrEmpty(Error); }
        }

        public bool ScrollOnTop
        {
            get { return _scrollOnTop; }
            set
            {
                _scrollOnTop = value;
                RaisePropertyChanged(() => ScrollOnTop);
            }
        }

        public ImageSource Captcha { get; set; }
        public string CaptchaAnswer { get; set; }
        public ICommand Register { get; set; }
        public ICommand ErrorLostFocus { get; set; }
        public ICommand EmailLostFocus { get; set; }
        public ICommand EmailGotFocus { get; set; }
        public ICommand BackKeyPress { get; set; }

        public void NavigatedTo()
        {
            _signUpInfoGetter.GetCaptchaInfoAsync(RequestContext.UiReg, CaptchaGetCallback);
        }

        /// <summary>
        /// Setting ScrollOnTop to false and then true makes the bound value pass through false on
        /// every error. A binding that reacts to true therefore fires again even when an earlier
        /// error already set it.
        /// </summary>
        private void ShowErrorMessage(string errorMessage)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    Error = errorMessage;
                    RaisePropertyChanged(() => Error);
                ShowErrorSignUp = true;
                ScrollOnTop = false;
                ScrollOnTop = true;
                RaisePropertyChanged(() => ShowErrorSignUp);
                });
        }

        /// <summary>
        /// InProgress is cleared first for every result. Any failure fetches a fresh captcha unless
        /// back was pressed during the send, in which case the method ends silently. After that, no
        /// network shows the unavailable notice, Failed shows the result's text as the error, and
        /// other failure kinds only get the new captcha.
        /// </summary>
        private async void SignUpSendCallback(CallbackResult<string> callbackResult)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => InProgress = false);

            if (callbackResult.Result != CallbackResults.Successful)
            {
                if (_backWasPressed)
                {
                    return;
                }
                _signUpInfoGetter.GetCaptchaInfoAsync(RequestContext.UiReg, CaptchaGetCallback);
            }

            if (callbackResult.Result == CallbackResults.NoNetwork)
            {
                App.ShowNetworkUnavailable();
                return;
            }

            if (callbackResult.Result == CallbackResults.Failed)
            {
                ShowErrorMessage(callbackResult.ResultObject);
            }
            else if (callbackResult.Result == CallbackResults.Successful)
            {
                //Регишрация успешна
                var result = await new LoginWebClient().PasswordLogin(Email, Password);
                // The sign-up succeeded, so the same Email and Password are used for a password
                // sign-in.
                if (result.Result == CallbackResults.Successful)
                {
                    // The password is set on the returned account before AddAccount, so the added
                    // account carries it. Then the account is switched to, the default preferences
                    // are tried and the toast subscription is processed, in that order.
                    result.ResultObject.Password = Password;
                    _apiHandlersFabric.AccountService.AddAccount(result.ResultObject);
                    _locator.SwitchAccount(result.ResultObject);
                    _locator.TryCreateDefaultPreference();
                    _locator.PushService.ProcessToastSubscription(false);
                    // The await may end off the UI thread, so the page is left on the dispatcher.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            InProgress = false;
                            PageNavigationHelper.ShowMainListPage(false, PageNavigationHelper.NavigateMethod.NavigateAndClear, true);
                        });
                }
                else
                {
                    // The mailbox exists now, so a failed sign-in opens the sign-in page for it.
                    Deployment.Current.Dispatcher.BeginInvoke(() => PageNavigationHelper.ShowLoginPage(AccountProviderType.TeldeRia, Email));
                }
            }
        }
    }
}
