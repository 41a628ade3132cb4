/*
 * A login form for mail accounts on any domain. On submit it gives the owner either a login and
 * password, through AccountInfoFulled, or full server settings, through OtherSettingsFulled. The
 * second path is taken once the settings panel is visible. The control follows the page's vertical
 * render translation: it binds TranslateY to the root frame's first TranslateTransform and offsets
 * its layout root margin by the same amount. The owner reports failures through HandleError and
 * HandleDomainSettingsError. Both first reset every error indicator and then show messages for the
 * result. A 708 auth error reveals the settings panel, which changes what the next submit sends.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Telderia.Api.Network;
using Telderia.Model;
using DorvaTec;
using DorvaTec.AccountViews;
using Telderia.UI.Localization;
using Telderia.UI.ViewModel.Page;

namespace Telderia.UI.View.Controls
{
    public partial class OtherLoginView : ILoginView
    {
        #region Static members
        /// <summary>
        /// Mirrors the page's vertical translation once BindToPageTranslate has run; every change
        /// goes to UpdateTopMargin. It stays at the default 0 when no binding could be made.
        /// </summary>
        public static readonly DependencyProperty TranslateYProperty = DependencyProperty.Register("TranslateY",
            typeof(double), typeof(OtherLoginView), new PropertyMetadata(0.0, OnTranslateYPropertyChanged));

        /// <summary>
        /// The logo and text callbacks each show their own element and collapse the other, so
        /// whichever of AccountLogo and AccountText was set last decides what is displayed.
        /// </summary>
        public static readonly DependencyProperty AccountLogoProperty = DependencyProperty.Register("AccountLogo",
            typeof(Uri), typeof(OtherLoginView), new PropertyMetadata(null,
                AccountLogoPropertyChangedCallback));

        public static readonly DependencyProperty AccountTextProperty = DependencyProperty.Register("AccountText",
            typeof(string), typeof(OtherLoginView), new PropertyMetadata(null,
                AccountTextPropertyChangedCallback));

        #endregion

        #region Fields
        /// <summary>
        /// Distance from LayoutRoot's top to this control, measured once on Loaded; used as the
        /// animation target when a text box gains focus.
        /// </summary>
        private double _loginPadding;

        #endregion
        #region Constructor
        public OtherLoginView()
        {
            InitializeComponent();
            // Binding and measurement wait for Loaded, since both need the element to be in the
            // visual tree under the root frame.
            Loaded += OtherLoginView_Loaded;
        }
        #endregion

        /// <summary>
        /// Read only once, in the Loaded handler, so it must be set before the control loads to
        /// pre-fill the last email.
        /// </summary>
        public string Email { set; get; }

        /// <summary>
        /// Explicit interface member that forwards to the element's own DataContext, so callers
        /// using ILoginView set the same context the bindings use.
        /// </summary>
        object ILoginView.DataContext
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        #region TranslateY
        private void OtherLoginView_Loaded(object sender, RoutedEventArgs e)
        {
            BindToPageTranslate();
            // Maps this control's origin into LayoutRoot coordinates; a control placed 120 px
            // below LayoutRoot's top gives _loginPadding = 120.
            _loginPadding = TransformToVisual(LayoutRoot).Transform(new Point(0, 0)).Y;

            var loginViewModel = DataContext as OtherLoginViewModel;
            // Pre-fill is skipped when the context is not an OtherLoginViewModel or Email is null
            // or empty.
            if (loginViewModel != null && !String.IsNullOrEmpty(Email))
            {
                loginViewModel.ShowLastEmail(Email);
            }

        }
        private static void OnTranslateYPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((OtherLoginView)d).UpdateTopMargin((double)e.NewValue);
        }

        private void UpdateTopMargin(double translateY)
        {
            // The top margin is the negated translation: a page translated by -150 gives a top
            // margin of 150, so LayoutRoot's content is shifted opposite to the page.
            LayoutRoot.Margin = new Thickness(0, -translateY, 0, 0);
        }

        public double TranslateY
        {
            get { return (double)GetValue(TranslateYProperty); }
            set { SetValue(TranslateYProperty, value); }
        }

        /// <summary>
        /// Returns without binding, leaving TranslateY at 0, if the root visual is not a
        /// PhoneApplicationFrame or its RenderTransform is not a TransformGroup.
        /// </summary>
        private void BindToPageTranslate()
        {
            var rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            if (rootFrame == null)
            {
                return;
            }
            var transformGroup = rootFrame.RenderTransform as TransformGroup;
            if (transformGroup == null)
            {
                return;
            }
            // Only the group's first child is used; the binding follows its Y, so each change to
            // it reaches UpdateTopMargin through the property callback.
            var pageTranslateY = transformGroup.Children[0] as TranslateTransform;
            var binding = new Binding("Y") { Source = pageTranslateY };
            SetBinding(TranslateYProperty, binding);
        }

        private void TextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // The target is set before Begin so the storyboard animates to the measured padding.
            LoginGridTranslate.To = _loginPadding;
            TranslateStoryBoard.Begin();
        }

        private void LoginBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Plays the same reset animation as the other text boxes before checking the domain.
            TextBox_OnLostFocus(sender, e);

            var indexadOfEtCharacter = LoginBox.Text.IndexOf('@');

            if (indexadOfEtCharacter != -1
                && indexadOfEtCharacter < LoginBox.Text.Length - 1)
            {
                // CheckDomain receives the full login text, and then the settings panel's Domain
                // is set to everything after the first '@', for example "host.com".
                CheckDomain?.Invoke(LoginBox.Text);

                OtherSettings.Domain = LoginBox.Text.Substring(LoginBox.Text.IndexOf('@') + 1);
            }
        }

        private void TextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Animates the login grid back to its resting offset of 0.
            LoginGridTranslate.To = 0;
            TranslateStoryBoard.Begin();
        }
        #endregion

        #region AccountLogoAndAccountText
        public Uri AccountLogo
        {
            get { return GetValue(AccountLogoProperty) as Uri; }
            set { SetValue(AccountLogoProperty, value); }
        }

        public string AccountText
        {
            get { return GetValue(AccountTextProperty) as string; }
            set { SetValue(AccountTextProperty, value); }
        }

        private static void AccountLogoPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var otherLoginView = dependencyObject as OtherLoginView;
            // NewValue's string form is treated as a relative URI for the logo image.
            otherLoginView.LogoImage.Source =
                new BitmapImage(new Uri(dependencyPropertyChangedEventArgs.NewValue.ToString(),
                    UriKind.Relative));

            otherLoginView.LogoText.Visibility = Visibility.Collapsed;
            otherLoginView.LogoImage.Visibility = Visibility.Visible;
        }

        private static void AccountTextPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var otherLoginView = dependencyObject as OtherLoginView;
            otherLoginView.LogoText.Text = dependencyPropertyChangedEventArgs.NewValue.ToString();
            otherLoginView.LogoText.Visibility = Visibility.Visible;
            otherLoginView.LogoImage.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region EventHandler
        /// <summary>
        /// Assigned by the owner; LoginValidation calls this one when the settings panel is visible
        /// and AccountInfoFulled otherwise. An unset callback is skipped.
        /// </summary>
        public Action<Settings> OtherSettingsFulled { set; get; }

        public Action<string> CheckDomain { set; get; }

        public Action<ProfileInfo> AccountInfoFulled { set; get; }
        /// <summary>
        /// A Failed result is acted on only for Auth-type errors, which go to HandleLoginError.
        /// InvalidLogin clears and refocuses the password. ServerError shows ErrorCredential with
        /// the default text that HiddenError just restored.
        /// </summary>
        public void HandleError(CallbackResult<AccountInfo> callback)
        {
            HiddenError();
            LoginController.Focus();
            switch (callback.Result)
            {
                case CallbackResults.Failed:
                    var errors = (Errors)callback.Error;
                    if (errors == null || errors.Type != ErrorType.Auth)
                        break;
                    HandleLoginError(errors);
                    break;
                case CallbackResults.InvalidLogin:
                    PasswordBox.Password = String.Empty;
                    PasswordBox.Focus();
                    break;
                case CallbackResults.ServerError:
                    ErrorCredential.Visibility = Visibility.Visible;
                    PasswordBox.Password = String.Empty;
                    PasswordBox.Focus();
                    break;
            }
        }

        /// <summary>
        /// async void: for a 429, the rest of the Failed branch runs only after the captcha fetch
        /// completes. Checks run in order: Auth errors go to HandleLoginError. A 500 with an
        /// auth-fail body reddens the password label. A 429 loads a captcha. A 400 with a body
        /// flags fields. Every other Failed case, 500 and 429 included, ends by showing
        /// error.ErrorText.
        /// </summary>
        public async void HandleDomainSettingsError(CallbackResult<object> callback)
        {
            HiddenError();
            LoginController.Focus();
            switch (callback.Result)
            {
                case CallbackResults.Failed:
                    var error = (Errors)callback.Error;
                    if (error == null) break;

                    if (error.Type == ErrorType.Auth)
                    {
                        HandleLoginError(error);
                        break;
                    }
                    // The error code is a string, so the status is compared with its decimal text
                    // "500".
                    if (error.Code.Equals(((int)HttpStatusCode.InternalServerError).ToString()) && error.ErrorBody != null)
                    {
                        if (error.ErrorBody.Equals("collect_auth_fail") || error.ErrorBody.Equals("smtp_auth_fail"))
                        {
                            HightlightTextBlock(PasswordBoxTextBlock);
                        }
                    }

                    // A "429" reply fetches a captcha and reveals its panel. The answer typed
                    // there is sent as Settings.Code on the next submit. A captcha that does not
                    // come leaves only the generic message below.
                    if (error.Code.Equals("429"))
                    {
                        CallbackResult<byte[]> captchaResult = await OtherSettings.GetCaptchaImageAsync();
                        if (captchaResult.ResultObject != null)
                        {
                            var bitmapCaptchaImage = new BitmapImage();

                            // The bytes are decoded into the bitmap inside the using block, before
                            // the stream is disposed.
                            using (var stream = new MemoryStream(captchaResult.ResultObject))
                            {
                                bitmapCaptchaImage.SetSource(stream);
                            }

                            OtherSettings.CaptchaImage.Source = bitmapCaptchaImage;
                            OtherSettings.CaptchaPanel.Visibility = Visibility.Visible;
                            OtherSettings.CaptchaAnswerBox.Focus();
                        }
                    }

                    // Several fields can be flagged from one 400 body, since each name is matched
                    // independently with Contains. The break skips the generic message below; a
                    // 400 with no body gets that message.
                    if (error.Code.Equals(((int)HttpStatusCode.BadRequest).ToString()) && error.ErrorBody != null)
                    {
                        if (error.ErrorBody.Contains("collectPort"))
                        {
                            HightlightTextBlock(OtherSettings.PortBoxTextBlock);
                            OtherSettings.ErrorPort.Visibility = Visibility.Visible;
                            OtherSettings.ErrorPort.Text = String.Format(AuthString.DomenSettingsIncorrectField, AuthString.IncomingPort);
                        }

                        if (error.ErrorBody.Contains("collectServer"))
                        {
                            HightlightTextBlock(OtherSettings.HostBoxTextBlock);
                            OtherSettings.ErrorHost.Visibility = Visibility.Visible;
                            OtherSettings.ErrorHost.Text = String.Format(AuthString.DomenSettingsIncorrectField, AuthString.IncomingHost);
                        }

                        if (error.ErrorBody.Contains("smtpPort"))
                        {
                            HightlightTextBlock(OtherSettings.OutgoingPortBoxTextBlock);
                            OtherSettings.ErrorOutgoingPort.Visibility = Visibility.Visible;
                            OtherSettings.ErrorOutgoingPort.Text = String.Format(AuthString.DomenSettingsIncorrectField, AuthString.OutgoingPort);
                        }

                        if (error.ErrorBody.Contains("smtpServer"))
                        {
                            HightlightTextBlock(OtherSettings.OutgoingHostBoxTextBlock);
                            OtherSettings.ErrorOutgoingHost.Visibility = Visibility.Visible;
                            OtherSettings.ErrorOutgoingHost.Text = String.Format(AuthString.DomenSettingsIncorrectField, AuthString.OutgoingHost);
                        }
                        break;
                    }

                    ErrorCredential.Text = error.ErrorText;
                    ErrorCredential.Visibility = Visibility.Visible;
                    break;
                case CallbackResults.InvalidLogin:
                    PasswordBox.Password = String.Empty;
                    PasswordBox.Focus();
                    break;
                case CallbackResults.ServerError:
                    ErrorCredential.Visibility = Visibility.Visible;
                    PasswordBox.Password = String.Empty;
                    PasswordBox.Focus();
                    break;
            }
        }
        /// <summary>
        /// Restores ErrorCredential's default incorrect-login-or-password text, so ServerError and
        /// failed validation show it unless a handler overwrites it.
        /// </summary>
        private void HiddenError()
        {
            OtherSettings.ErrorHost.Visibility = Visibility.Collapsed;
            OtherSettings.ErrorOutgoingHost.Visibility = Visibility.Collapsed;
            OtherSettings.ErrorOutgoingPort.Visibility = Visibility.Collapsed;
            OtherSettings.ErrorPort.Visibility = Visibility.Collapsed;
            ErrorCredential.Text = Strings.Login_Error_IncorrectLoginOrPass;
            ErrorCredential.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region Otherstuff
        private void HightlightTextBlock(TextBlock textBlock)
        {
            // Each call assigns a new red brush to the label's foreground.
            textBlock.Foreground = new SolidColorBrush(Colors.Red);
        }
        /// <summary>
        /// 708 also shows the settings panel and a vertical scrollbar, so the next LoginValidation
        /// sends full Settings. For 712, ErrorText is a format string whose {0} is replaced by the
        /// login. Every other code shows ErrorText unchanged.
        /// </summary>
        private void HandleLoginError(Errors errors)
        {
            switch (errors.Code)
            {
                case "708":
                    ErrorCredential.Text = errors.ErrorText;
                    ErrorCredential.Visibility = Visibility.Visible;
                    OtherSettings.Visibility = Visibility.Visible;
                    ScrollViewerContent.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                    break;
                case "712":
                    ErrorCredential.Text = String.Format(errors.ErrorText, LoginBox.Text);
                    ErrorCredential.Visibility = Visibility.Visible;
                    break;
                default:
                    ErrorCredential.Text = errors.ErrorText;
                    ErrorCredential.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Enter in the password box submits just like the login button.
        /// </summary>
        private void PasswordBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                LoginValidation();
            }
        }

        /// <summary>
        /// Blank or whitespace-only login or password shows ErrorCredential with whatever text it
        /// currently holds and sends nothing.
        /// </summary>
        private void LoginValidation()
        {
            if (!ValidationCredentials())
            {
                ErrorCredential.Visibility = Visibility.Visible;
                return;
            }
            LoginController.Focus();
            // The settings panel's visibility selects the payload: visible after a 708 error, it
            // sends full server settings; otherwise only the login and password.
            if (OtherSettings.Visibility == Visibility.Visible)
            {
                OtherSettingsFulled?.Invoke(CollectSettings());
            }
            else
            {
                AccountInfoFulled?.Invoke(new ProfileInfo {Account = LoginBox.Text, Password = PasswordBox.Password});
            }
        }
        private Settings CollectSettings()
        {
            // The inbox protocol is the selected picker item's content, lowercased; the SSL flags
            // read IsChecked.Value directly.
            var collect = new Collect
            {
                Type = ((ListPickerItem)OtherSettings.InboxProtocolBox.SelectedItem).Content.ToString().ToLowerInvariant(),
                Port = OtherSettings.PortBox.Text,
                Server = OtherSettings.HostBox.Text,
                Ssl = OtherSettings.SslCheckBox.IsChecked.Value,
            };
            var smtp = new Smtp
            {
                Server = OtherSettings.OutgoingHostBox.Text,
                Port = OtherSettings.OutgoingPortBox.Text,
                Ssl = OtherSettings.OutgoingSslCheckBox.IsChecked.Value,
            };
            // The same login and password typed in this control go into the settings payload as
            // the user's email and password.
            var user = new User
            {
                Email = LoginBox.Text,
                Password = PasswordBox.Password
            };

            // Code carries the captcha answer typed after a 429; it is the answer box's current
            // text, which may be empty.
            return new Settings
            {
                Collect = collect,
                Smtp = smtp,
                User = user,
                Code = OtherSettings.CaptchaAnswerBox.Text
            };
        }

        private bool ValidationCredentials()
        {
            // Both fields must contain a non-whitespace character; the password is not trimmed
            // before it is sent.
            return !string.IsNullOrWhiteSpace(LoginBox.Text) && !string.IsNullOrWhiteSpace(PasswordBox.Password);
        }
        #endregion

        /// <summary>
        /// The login button runs the same validation and submit path as pressing Enter.
        /// </summary>
        private void LoginController_OnClick(object sender, RoutedEventArgs e)
        {
            LoginValidation();
        }
    }
}
