/*
 * Implements a mail account login control. It gathers a login and password, or, once the
 * server-settings panel has been revealed, a full set of incoming and outgoing server settings,
 * and hands them to the host through the AccountInfoFulled or OtherSettingsFulled callbacks. The
 * host reports outcomes back through the two HandleError overloads and HandleDomainSettingsError,
 * which reset and show error text, clear the password, highlight labels or load a captcha.
 * Dependency properties drive the logo, the sign-up and recovery links, and a top margin that
 * follows the page frame's vertical translate, while text-box focus slides the login grid with a
 * storyboard.
 */
namespace Telderia.UI.View.Controls
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using Telderia.Api.Network;
    using Telderia.Model;
    using Telderia.UI.ViewModel.Page;

    using Microsoft.Phone.Controls;

    using DorvaTec;
    using DorvaTec.AccountViews;

    public partial class LoginView : ILoginView
    {
        /// <summary>
        /// Each change loads a BitmapImage from the new value, treated as a relative URI, into
        /// LogoImage and makes the image visible.
        /// </summary>
        public static readonly DependencyProperty AccountLogoProperty =
            DependencyProperty.Register("AccountLogo", typeof(Uri), typeof(LoginView), new PropertyMetadata(null, AccountLogoPropertyChangedCallback));

        /// <summary>
        /// The change callback ignores the new string and only collapses LogoImage, so whichever of
        /// AccountLogo and AccountText was set last decides whether the logo shows.
        /// </summary>
        public static readonly DependencyProperty AccountTextProperty =
            DependencyProperty.Register("AccountText", typeof(string), typeof(LoginView), new PropertyMetadata(null, AccountTextPropertyChangedCallback));

        /// <summary>
        /// The callback runs only on a change, so with the default false the sign-up button and
        /// recovery link keep their markup visibility until the value is first set to true.
        /// </summary>
        public static readonly DependencyProperty IsMailAccountProperty =
            DependencyProperty.Register("IsMailAccount", typeof(bool), typeof(LoginView), new PropertyMetadata(false, IsMailAccountPropertyChangedCallback));

        /// <summary>
        /// Bound in BindToPageTranslate to the Y of the frame's TranslateTransform; each change
        /// sets LayoutRoot's top margin to the negated value.
        /// </summary>
        public static readonly DependencyProperty TranslateYProperty =
            DependencyProperty.Register("TranslateY", typeof(Double), typeof(LoginView), new PropertyMetadata(0.0, OnTranslateYPropertyChanged));

        /// <summary>
        /// Holds zero until Loaded measures it; TextBox_OnGotFocus reads it as the animation target
        /// offset.
        /// </summary>
        private double loginpadding;

        private static void IsMailAccountPropertyChangedCallback(
            DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // The callback is registered only for LoginView, so the cast succeeds for every
            // instance that raises it.
            var loginView = dependencyObject as LoginView;
            if ((bool)dependencyPropertyChangedEventArgs.NewValue)
            {
                loginView.SignController.Visibility = Visibility.Visible;
                loginView.ForgetPassHyperlink.Visibility = Visibility.Visible;
            }
            else
            {
                loginView.SignController.Visibility = Visibility.Collapsed;
                loginView.ForgetPassHyperlink.Visibility = Visibility.Collapsed;
            }
        }

        public Uri AccountLogo
        {
            get { return GetValue(AccountLogoProperty) as Uri; }
            set { SetValue(AccountLogoProperty, value); }
        }

        public String AccountText
        {
            get { return GetValue(AccountTextProperty) as String; }
            set { SetValue(AccountTextProperty, value); }
        }

        public bool IsMailAccount
        {
            get { return (bool)GetValue(IsMailAccountProperty); }
            set { SetValue(IsMailAccountProperty, value); }
        }

        /// <summary>
        /// Plain property read only in the Loaded handler, so it must be set before the control
        /// loads to pre-fill the view model.
        /// </summary>
        public String Email { get; set; }

        /// <summary>
        /// Explicit interface member that forwards to the element's own DataContext, so a context
        /// set through ILoginView is the same one the click handlers cast to LoginViewModel.
        /// </summary>
        object ILoginView.DataContext
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        public LoginView()
        {
            InitializeComponent();
            // Loaded can fire again if the control re-enters the visual tree, which rebinds
            // TranslateY and remeasures loginpadding.
            Loaded += LoginView_Loaded;
        }

        private void LoginView_Loaded(object sender, RoutedEventArgs e)
        {
            BindToPageTranslate();
            // Distance from the top of this control down to LoginGrid, negated (this control's top
            // in LoginGrid's coordinates), measured once after layout. TextBox_OnGotFocus slides
            // the grid up by that distance less 20, so the fields sit near the top while the
            // keyboard is open.
            this.loginpadding = this.TransformToVisual(this.LoginGrid).Transform(new System.Windows.Point(0, 0)).Y;

            var loginViewModel = this.DataContext as LoginViewModel;
            // Pre-fills only when the data context is a LoginViewModel and Email is non-empty;
            // otherwise nothing is shown.
            if (loginViewModel != null && !String.IsNullOrEmpty(this.Email))
            {
                loginViewModel.ShowLastEmail(this.Email);
            }
        }

        private static void OnTranslateYPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Direct cast is sound because the property is registered with LoginView as its owner.
            var loginView = (LoginView)d;
            var newTranslate = (double)e.NewValue;
            loginView.UpdateTopMargin(newTranslate);
        }

        private void UpdateTopMargin(double translateY)
        {
            // Negating cancels the frame's shift: a frame translate of -150 gives a top margin of
            // 150, so the content stays put on screen.
            LayoutRoot.Margin = new Thickness(0, -translateY, 0, 0);
        }

        public double TranslateY
        {
            get { return (double)GetValue(TranslateYProperty); }
            set { SetValue(TranslateYProperty, value); }
        }

        private void BindToPageTranslate()
        {
            // If the root is not a PhoneApplicationFrame or its transform is not a TransformGroup,
            // no binding is made and TranslateY stays 0, leaving the margin unchanged.
            var frame = Application.Current.RootVisual as PhoneApplicationFrame;

            if (frame == null)
            {
                return;
            }
            var transform = frame.RenderTransform as TransformGroup;
            if (transform == null)
            {
                return;
            }
            // Takes the group's first child as the translate; the binding follows that transform's
            // Y from then on.
            var translateTransform = transform.Children[0] as TranslateTransform;
            var binding = new Binding("Y") { Source = translateTransform };
            SetBinding(TranslateYProperty, binding);
        }

        private void TextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // Example: with LoginGrid 180 below the control's top, loginpadding is -180 and To
            // becomes -160, so the grid rises 160.
            this.LoginGridTranslate.To = this.loginpadding + 20;
            this.TranslateStoryBoard.Begin();
        }

        private void TextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Zero returns the grid to its resting place; LoginBox_OnLostFocus reuses this handler
            // so every box slides back the same way.
            this.LoginGridTranslate.To = 0;
            this.TranslateStoryBoard.Begin();
        }

        private void LoginBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            this.TextBox_OnLostFocus(sender, e);
            // IndexOf finds the first '@'; the check needs at least one character after it.
            // Example: "a@b" gives index 1, which is below 2, so CheckDomain runs; "a@" gives
            // index 1, not below 1, so it is skipped.
            int atIndex = this.LoginBox.Text.IndexOf('@');
            if (atIndex != -1 && atIndex < this.LoginBox.Text.Length - 1 && this.CheckDomain != null)
            {
                this.CheckDomain(this.LoginBox.Text);
            }
        }

        private static void AccountLogoPropertyChangedCallback(
            DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var loginView = dependencyObject as LoginView;
            // The value is converted through ToString into a relative URI, and the image is shown
            // whatever the value.
            loginView.LogoImage.Source = new BitmapImage(new Uri(dependencyPropertyChangedEventArgs.NewValue.ToString(), UriKind.Relative));
            loginView.LogoImage.Visibility = Visibility.Visible;
        }

        private static void AccountTextPropertyChangedCallback(
            DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var loginView = dependencyObject as LoginView;
            // Hides the logo so a text-only account header takes its place.
            loginView.LogoImage.Visibility = Visibility.Collapsed;
        }

        private void LoginController_OnClick(object sender, RoutedEventArgs e)
        {
            this.LoginValidation();
        }

        /// <summary>
        /// Requires the data context to be a LoginViewModel; the command is executed with a null
        /// parameter.
        /// </summary>
        private void ForgetPassHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            ((LoginViewModel)this.DataContext).RecoverPassword.Execute(null);
        }

        private void SignController_OnClick(object sender, RoutedEventArgs e)
        {
            ((LoginViewModel)this.DataContext).SignUp.Execute(null);
        }

        /// <summary>
        /// Invoked by LoginValidation with the login and password while the server-settings panel
        /// is hidden.
        /// </summary>
        public Action<ProfileInfo> AccountInfoFulled { get; set; }

        /// <summary>
        /// Invoked by LoginValidation with CollectSettings' result while the server-settings panel
        /// is visible.
        /// </summary>
        public Action<Settings> OtherSettingsFulled { get; set; }

        /// <summary>
        /// Invoked from LoginBox_OnLostFocus with the whole login text once it looks like an
        /// address with a part after '@'.
        /// </summary>
        public Action<string> CheckDomain { get; set; }

        /// <summary>
        /// Collapses the four server-field errors and the credential error; label colours set by
        /// HightlightTextBlock and the captcha panel are left as they are.
        /// </summary>
        private void HiddenError()
        {
            this.OtherSettings.ErrorHost.Visibility = Visibility.Collapsed;
            this.OtherSettings.ErrorOutgoingHost.Visibility = Visibility.Collapsed;
            this.OtherSettings.ErrorOutgoingPort.Visibility = Visibility.Collapsed;
            this.OtherSettings.ErrorPort.Visibility = Visibility.Collapsed;
            this.ErrorCredential.Visibility = Visibility.Collapsed;
        }

        public void HandleError(CallbackResult<AccountInfo> callback)
        {
            this.HiddenError();
            // Moving focus to the button fires the lost-focus handler of any focused text box,
            // which slides the grid back and, for LoginBox, may raise CheckDomain.
            this.LoginController.Focus();
            switch (callback.Result)
            {
                case CallbackResults.InvalidLogin:
                    this.ErrorCredential.Visibility = Visibility.Visible;
                    this.PasswordBox.Password = string.Empty;
                    this.PasswordBox.Focus();
                    break;
                case CallbackResults.Failed:
                    // Only Auth-type errors produce feedback here; a null error or any other type
                    // leaves the view with all errors hidden.
                    var error = (Errors)callback.Error;
                    if (error == null || error.Type != ErrorType.Auth)
                    {
                        break;
                    }
                    this.HandleLoginError(error);
                    break;
                case CallbackResults.NoNetwork:
                    MessageBox.Show(Telderia.UI.Localization.Strings.Error_NoConnection, string.Empty, MessageBoxButton.OK);
                    break;
                case CallbackResults.ServerError:
                    this.PasswordBox.Password = string.Empty;
                    this.PasswordBox.Focus();
                    break;
                case CallbackResults.Canceled:
                    break;
                case CallbackResults.Successful:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Chooses the reaction by the error code string; unknown codes fall to the default and
        /// show the error text.
        /// </summary>
        private void HandleLoginError(Errors errors)
        {
            switch (errors.Code)
            {
                // Switches the view into server-settings mode; from here LoginValidation sends a
                // Settings object through OtherSettingsFulled instead of a ProfileInfo.
                case "708":
                    this.ErrorCredential.Text = errors.ErrorText;
                    this.ErrorCredential.Visibility = Visibility.Visible;
                    this.OtherSettings.Visibility = Visibility.Visible;
                    this.ScrollViewerContent.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                    this.SignController.Visibility = Visibility.Collapsed;
                    this.LogoImage.Margin = new Thickness(0, 24, 0, 41);
                    this.ForgetPassHyperlink.Visibility = Visibility.Collapsed;
                    break;
                case "712":
                    // The error text is used as a format string, with the login text filling
                    // placeholder {0}.
                    this.ErrorCredential.Text = string.Format(errors.ErrorText, this.LoginBox.Text);
                    this.ErrorCredential.Visibility = Visibility.Visible;
                    break;
                case "808":
                    // Opens the embedded browser at an OAuth authorization page, with codeUrl
                    // passed as Navigate's additional-headers argument.
                    string authorizeUrl = "https://oauth.mail.ru/ios/authorize?" +
                                             "client_id=mailrumailapp&" +
                                             "redirect_uri=http%3A%2F%2F" + "connect.mail.ru%2Foauth%2Fsuccess.html&" +
                                             "response_type=token&" +
                                             "scope=stat.api,mail.read,mail.imap,mail.smtp,mail.messages.write,offline_access,mail.attachment&mobile=1&" + "display=mobile";
                    string codeUrl = "https://oauth.mail.ru/code?client_id=mailrumailapp&response_type=code";
                    var uri = new Uri(authorizeUrl);
                    this.WebBrowser.Navigate(uri, null, codeUrl);
                    break;
                default:
                    this.ErrorCredential.Text = errors.ErrorText;
                    this.ErrorCredential.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void WebBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
        }

        /// <summary>
        /// Async void: it runs synchronously up to the captcha await, so the caller returns before
        /// the captcha image appears and cannot observe its failures.
        /// </summary>
        public async void HandleDomainSettingsError(CallbackResult<object> callback)
        {
            this.HiddenError();
            this.LoginController.Focus();
            switch (callback.Result)
            {
                case CallbackResults.Failed:
                    var error = (Errors)callback.Error;
                    if (error == null)
                    {
                        break;
                    }

                    // Auth errors take the same path as in HandleError, and the break skips every
                    // code check below.
                    if (error.Type == ErrorType.Auth)
                    {
                        this.HandleLoginError(error);
                        break;
                    }

                    // A 500 code whose body names either auth failure turns the password label
                    // red; the error text is still shown by the else branch further down.
                    if (error.Code.Equals("500") && error.ErrorBody != null)
                    {
                        if (error.ErrorBody.Equals("collect_auth_fail")
                            || error.ErrorBody.Equals("smtp_auth_fail"))
                        {
                            this.HightlightTextBlock(this.PasswordBoxTextBlock);
                        }
                    }

                    // These ifs are independent, so a 429 code both loads the captcha and reaches
                    // the else branch that shows the error text.
                    if (error.Code.Equals("429"))
                    {
                        var captchaResult = await this.OtherSettings.GetCaptchaImageAsync();
                        var image = new BitmapImage();
                        // SetSource reads the stream before the using block disposes it.
                        using (var memoryStream = new MemoryStream(captchaResult.ResultObject))
                        {
                            image.SetSource(memoryStream);
                        }

                        this.OtherSettings.CaptchaImage.Source = image;
                        this.OtherSettings.CaptchaPanel.Visibility = Visibility.Visible;
                        this.OtherSettings.CaptchaAnswerBox.Focus();
                    }

                    // The body is searched by substring for each field name; several can match,
                    // and each match highlights its label and fills its own error line from the
                    // same format string.
                    if (error.Code.Equals("400"))
                    {
                        if (error.ErrorBody.Contains("collectPort"))
                        {
                            this.HightlightTextBlock(this.OtherSettings.PortBoxTextBlock);
                            this.OtherSettings.ErrorPort.Visibility = Visibility.Visible;
                            this.OtherSettings.ErrorPort.Text = string.Format(
                                AuthString.DomenSettingsIncorrectField, AuthString.IncomingPort);
                        }

                        if (error.ErrorBody.Contains("collectServer"))
                        {
                            this.HightlightTextBlock(this.OtherSettings.HostBoxTextBlock);
                            this.OtherSettings.ErrorHost.Visibility = Visibility.Visible;
                            this.OtherSettings.ErrorHost.Text = string.Format(
                                AuthString.DomenSettingsIncorrectField, AuthString.IncomingHost);
                        }

                        if (error.ErrorBody.Contains("smtpPort"))
                        {
                            this.HightlightTextBlock(this.OtherSettings.OutgoingPortBoxTextBlock);
                            this.OtherSettings.ErrorOutgoingPort.Visibility = Visibility.Visible;
                            this.OtherSettings.ErrorOutgoingPort.Text = string.Format(
                                AuthString.DomenSettingsIncorrectField, AuthString.OutgoingPort);
                        }

                        if (error.ErrorBody.Contains("smtpServer"))
                        {
                            this.HightlightTextBlock(this.OtherSettings.OutgoingHostBoxTextBlock);
                            this.OtherSettings.ErrorOutgoingHost.Visibility = Visibility.Visible;
                            this.OtherSettings.ErrorOutgoingHost.Text = string.Format(
                                AuthString.DomenSettingsIncorrectField, AuthString.OutgoingHost);
                        }
                    }
                    else
                    {
                        // Reached for every code other than 400, including 500 and 429.
                        this.ErrorCredential.Text = error.ErrorText;
                        this.ErrorCredential.Visibility = Visibility.Visible;
                    }

                    break;
                case CallbackResults.InvalidLogin:
                    this.ErrorCredential.Visibility = Visibility.Visible;
                    this.PasswordBox.Password = string.Empty;
                    this.PasswordBox.Focus();
                    break;
                case CallbackResults.ServerError:
                    this.PasswordBox.Password = string.Empty;
                    this.PasswordBox.Focus();
                    break;
                case CallbackResults.Canceled:
                    break;
                // Unlike HandleError, a missing network produces no message here.
                case CallbackResults.NoNetwork:
                    break;
                case CallbackResults.Successful:
                    break;
                default:
                    break;
            }
        }

        public System.Collections.Generic.IList<String> DomainList { get; set; }

        /// <summary>
        /// Nothing in this class resets the foreground, so a highlighted label stays red across
        /// later attempts.
        /// </summary>
        private void HightlightTextBlock(TextBlock textBlock)
        {
            textBlock.Foreground = new SolidColorBrush(Colors.Red);
        }

        /// <summary>
        /// Unlike the other overload it does not call HiddenError, so errors shown earlier stay
        /// visible. Every Failed result clears the password, and code 708 here only shows text,
        /// without switching to server-settings mode.
        /// </summary>
        public void HandleError(CallbackResults callback, DorvaTec.Errors error)
        {
            this.LoginController.Focus();
            switch (callback)
            {
                case CallbackResults.Failed:

                    this.PasswordBox.Password = string.Empty;
                    this.PasswordBox.Focus();

                    if (error.Code == "708")
                    {
                        this.ErrorCredential.Text = error.ErrorText;
                        this.ErrorCredential.Visibility = Visibility.Visible;
                    }

                    break;
                case CallbackResults.InvalidLogin:
                    this.ErrorCredential.Visibility = Visibility.Visible;
                    this.PasswordBox.Password = string.Empty;
                    this.PasswordBox.Focus();
                    break;
                case CallbackResults.ServerError:
                    this.PasswordBox.Password = string.Empty;
                    this.PasswordBox.Focus();
                    break;
                case CallbackResults.Canceled:
                    break;
                case CallbackResults.NoNetwork:
                    break;
                case CallbackResults.Successful:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Enter in the password box submits exactly as the login button does.
        /// </summary>
        private void PasswordBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.LoginValidation();
            }
        }

        /// <summary>
        /// On blank input it shows ErrorCredential with whatever text it currently holds; otherwise
        /// the panel's visibility picks which callback receives the data, and an unset callback
        /// means nothing is sent.
        /// </summary>
        private void LoginValidation()
        {
            if (!this.ValidationCredentials())
            {
                this.ErrorCredential.Visibility = Visibility.Visible;
                return;
            }

            // Focus leaves the text boxes first, so their lost-focus handlers (grid slide back,
            // domain check) run before the callback.
            this.LoginController.Focus();
            if (this.OtherSettings.Visibility == Visibility.Visible)
            {
                if (this.OtherSettingsFulled != null)
                {
                    this.OtherSettingsFulled(this.CollectSettings());
                }
            }
            else
            {
                if (this.AccountInfoFulled != null)
                {
                    this.AccountInfoFulled(new ProfileInfo
                        {
                            Account = this.LoginBox.Text,
                            Password = this.PasswordBox.Password
                        });
                }
            }
        }

        /// <summary>
        /// Requires the protocol picker's selected item to be a ListPickerItem and both SSL check
        /// boxes to have a non-null IsChecked. The protocol name is its content in lower case, and
        /// Code carries the captcha answer, which is empty unless the user typed one.
        /// </summary>
        private Settings CollectSettings()
        {
            var collect = new Collect
            {
                Type = ((ListPickerItem)this.OtherSettings.InboxProtocolBox.SelectedItem).Content.ToString().ToLowerInvariant(),
                Port = this.OtherSettings.PortBox.Text,
                Server = this.OtherSettings.HostBox.Text,
                Ssl = this.OtherSettings.SslCheckBox.IsChecked.Value
            };

            var smtp = new Smtp
            {
                Server = this.OtherSettings.OutgoingHostBox.Text,
                Port = this.OtherSettings.OutgoingPortBox.Text,
                Ssl = this.OtherSettings.OutgoingSslCheckBox.IsChecked.Value
            };

            var user = new User
            {
                Email = this.LoginBox.Text,
                Password = this.PasswordBox.Password
            };
            return new Settings
            {
                Collect = collect,
                Smtp = smtp,
                User = user,
                Code = this.OtherSettings.CaptchaAnswerBox.Text
            };
        }

        /// <summary>
        /// Whitespace counts as blank: a login of "  " fails, as does an empty password.
        /// </summary>
        private bool ValidationCredentials()
        {
            return !(string.IsNullOrWhiteSpace(this.LoginBox.Text)
                     || string.IsNullOrWhiteSpace(this.PasswordBox.Password));
        }
    }
}
