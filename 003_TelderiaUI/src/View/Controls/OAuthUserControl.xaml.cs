/*
 * Runs an OAuth authorization-code sign-in inside an embedded WebBrowser and delivers the
 * signed-in profile through a task. Launch creates the pending task, and Load clears cookies and
 * opens the authorization page. When the browser tries to reach the redirect host, the code is
 * taken from the query and exchanged at TokenUrl by a form POST. The access token is then used to
 * fetch the user profile, whose result completes the task. The settings properties must be set
 * before Load, and Launch must run before the redirect arrives, because the profile step completes
 * the task that Launch created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Telderia.Api.Network;
using Telderia.Model;
using Microsoft.Phone.Controls;
using DorvaTec;
using DorvaTec.AccountViews;
using Newtonsoft.Json;

namespace Telderia.UI.View.Controls
{
    public partial class OAuthUserControl : IOAuthUserControl, ILoginView
    {
        private readonly OAuth2LoginClient _oAuth2LoginClient;

        /// <summary>
        /// Holds the task from the latest Launch; each Launch replaces it, and the profile callback
        /// completes it.
        /// </summary>
        private TaskCompletionSource<ProfileInfo> _taskCompletionSource;

        public OAuthUserControl()
        {
            InitializeComponent();
            _oAuth2LoginClient = new OAuth2LoginClient
                                            {
                                                ClientId = ClientId,
                                                ClientSecret = ClientSecret,
                                                RedirectUrl = RedirectUrl,
                                                TokenUrl = TokenUrl

                                            };
        }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string RedirectUrl { get; set; }

        public string TokenUrl { get; set; }

        public string UserProfileUrl { get; set; }

        public List<string> Scopes { get; set; }

        public string AuthorizationUrl { get; set; }

        public string OAuthTokenUrl { get; set; }

        public string MoreAuthParameters { get; set; }

        public string LogoutUrl { get; set; }

        public string LastEmail { get; set; }

        public void Load()
        {
            ClearAuthCookie();
            // Scopes are joined with %20, MoreAuthParameters is appended as given (so it needs a
            // leading '&' to form its own parameter), and LastEmail becomes login_hint. None of
            // the values are URL-encoded here.
            var urlParams = string.Format("response_type=code&client_id={0}&redirect_uri={1}&scope={2}{3}&login_hint={4}",
                    ClientId,
                    RedirectUrl,
                    string.Join("%20", Scopes),
                    MoreAuthParameters??string.Empty,
                    LastEmail);
            var url = string.Format("{0}?{1}", AuthorizationUrl, urlParams);
            WebBrowser.Navigate(new Uri(url));
        }
       
        /// <summary>
        /// Shows the provider's sign-in page again, after a refused consent or a failed token or
        /// profile request; signing in there completes the same waiting task.
        /// </summary>
        private void ShowSignInAgain()
        {
            Dispatcher.BeginInvoke(() => { WebBrowser.Visibility = Visibility.Visible; Load(); });
        }

        /// <summary>
        /// Clears the browser's cookies and cache so the provider sees no earlier session. Load
        /// does not wait for this before navigating.
        /// </summary>
        private async void ClearAuthCookie()
        {
            await WebBrowser.ClearCookiesAsync();
            await WebBrowser.ClearInternetCacheAsync();
        }

        public Task<ProfileInfo> Launch()
        {
            _taskCompletionSource = new TaskCompletionSource<ProfileInfo>();
            return _taskCompletionSource.Task;
        }
        private void WebBrowser_OnNavigating(object sender, NavigatingEventArgs e)
        {
            // Any navigation whose host appears in RedirectUrl is intercepted: the browser is
            // hidden and the navigation is cancelled, so the redirect page never loads.
            if (RedirectUrl.Contains(e.Uri.Host))
            {
                WebBrowser.Visibility = Visibility.Collapsed;
                e.Cancel = true;
                // Only the first query parameter is examined, and it must be ?code=. For example,
                // ?code=abc&scope=x gives abc, while ?error=access_denied gives null.
                string[] reqs = e.Uri.Query.Split('&');
                int firstEqualIndex = reqs[0].IndexOf("=", System.StringComparison.Ordinal);
                // A refused consent comes back with an error in place of the code.
                string authcode =   firstEqualIndex > -1 && reqs[0].StartsWith("?code=") ? reqs[0].Substring(firstEqualIndex + 1) : null;
                if (authcode == null)
                {
                    // Without a code the provider's sign-in page opens again.
                    ShowSignInAgain();
                }
                else
                {
                    // The form body is built without encoding, so the code and the redirect URL
                    // are sent as received.
                    var parameters = "code=" + authcode + "&client_id=" + ClientId + "&client_secret=" + ClientSecret + "&redirect_uri=" + RedirectUrl + "&grant_type=authorization_code";
                    var req = (HttpWebRequest) WebRequest.Create(TokenUrl);
                    req.Method = "POST";
                    req.ContentType = @"application/x-www-form-urlencoded";
                     
                    // Writing the request stream and reading the response both complete on
                    // background threads. The response goes to GetTokenResponseCallback, with the
                    // request passed as its state.
                    req.BeginGetRequestStream(asyncresultpost =>
                        {
                            var request = (HttpWebRequest)asyncresultpost.AsyncState;
                            using (var postStream = request.EndGetRequestStream(asyncresultpost))
                            {
                                var byteArray = System.Text.Encoding.UTF8.GetBytes(parameters);
                                postStream.Write(byteArray, 0, byteArray.Length);
                                postStream.Close();
                            }

                            request.BeginGetResponse(GetTokenResponseCallback, request);
                        }, req);
                }
               
            }
        }

        /// <summary>
        /// Reads the token JSON into GoogleToken and chains the profile request; only a
        /// WebException leads back to the sign-in page.
        /// </summary>
        private void GetTokenResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                var request = (HttpWebRequest)asynchronousResult.AsyncState;

                using (var response = (HttpWebResponse)request.EndGetResponse(asynchronousResult))
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var tokenResult = reader.ReadToEnd();
                        var token = JsonConvert.DeserializeObject<GoogleToken>(tokenResult);
                        GetUserProfile(token);
                    }
                }
            }
            catch (WebException)
            {
                // A refused code or a failed request: the provider's sign-in page opens again.
                ShowSignInAgain();
            }
        }

        private void GetUserProfile(GoogleToken token)
        {
            // The access token is sent in the query string of UserProfileUrl.
            var profileUrl = string.Format("{0}?access_token={1}", UserProfileUrl, token.AccessToken);
            var accountInfoRequest = WebRequest.Create(profileUrl);
            accountInfoRequest.BeginGetResponse(async (asyncState) =>
                {
                    try
                    {
                        using (var response = (HttpWebResponse)((HttpWebRequest)asyncState.AsyncState).EndGetResponse(asyncState))
                        {
                            using (var reader = new StreamReader(response.GetResponseStream()))
                            {
                                var result = reader.ReadToEnd();
                                var email = JsonConvert.DeserializeObject<UserEmail>(result);
                                var profileInfo = new ProfileInfo() { UserEmail = email, GoogleToken = token, };
                                // Completes the task that Launch is waiting on; SetResult throws
                                // if that same task has already been completed.
                                _taskCompletionSource.SetResult(profileInfo);
                            }
                        }
                    }
                    catch (WebException)
                    {
                        ShowSignInAgain();
                    }
                }, accountInfoRequest);
        }

        /// <summary>
        /// The refresh goes through the separate login client and does not use the browser.
        /// </summary>
        public async Task<CallbackResult<GoogleToken>> RefreshAccessToken(string refreshToken)
        {
            // The provider sets these after the constructor has run.
            _oAuth2LoginClient.ClientId = ClientId;
            _oAuth2LoginClient.ClientSecret = ClientSecret;
            _oAuth2LoginClient.RedirectUrl = RedirectUrl;
            _oAuth2LoginClient.TokenUrl = TokenUrl;
            return await _oAuth2LoginClient.RefreshAccessToken(refreshToken);
        }

        #region ILoginView realization

        public Action<ProfileInfo> AccountInfoFulled { get; set; }
        public Action<DorvaTec.Settings> OtherSettingsFulled { get; set; }
        public Action<string> CheckDomain { get; set; }
        public void HandleError(CallbackResult<Telderia.Model.AccountInfo> callback)
        {
            
        }
        public void HandleDomainSettingsError(CallbackResult<object> callback)
        {

        }
        public IList<string> DomainList { get; set; }
        /// <summary>
        /// The explicit implementation routes the interface's DataContext to the control's own
        /// DataContext.
        /// </summary>
        object ILoginView.DataContext
        {
            get
            {
                return base.DataContext;
            }
            set
            {
                base.DataContext = value;
            }
        }
        #endregion
    }
}
