/*
 * Signs a user in to a mail service and reports each outcome as a CallbackResult. PasswordLogin
 * and OAuth2Login both lead into Login, which sends a GET through WrapCallbackRequest. Login first
 * turns an X-SWA-STATUS response header into an Errors object through ErrorFromResponse and
 * CheckStatucCode; failing that, it reads a JSON array body to build an AccountInfo that holds
 * sign tokens and the Mpop cookie. On the OAuth2 path, OAuth2AccountProvider.Login first calls
 * GetAuthUri to exchange a refresh token for a sign-in URI, then passes that URI to OAuth2Login.
 * SendDomainSettings posts mail server settings and maps the status in the response body to
 * localized errors, and GetCaptchaImageAsync fetches an image as bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Telderia.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telderia.Api.Network;
using Telderia.Model;
using DorvaTec;

namespace DorvaTec
{
    /// <summary>
    /// Each call to WrapCallbackRequest replaces _client, so overlapping requests on one instance
    /// share that field: Cancel and the cookie read in Login both see only the newest client.
    /// </summary>
    public class LoginWebClient
    {
        #region Constants

        /// <summary>
        /// ErrorFromResponse reads the header named by SWAStatusHeaderName and compares its value,
        /// as a string, against the codes below.
        /// </summary>
        const string SWAStatusHeaderName = "X-SWA-STATUS";
        const string SWACaptchaRequiredName = "X-SWA-CAPTCHA-REQUIRED";
        const string SWAUkeyName = "X-SWA-UKEY";

        /// <summary>
        /// The codes are strings because they are compared with the raw header value through string
        /// Equals, so "400" matches but " 400" or "0400" does not, and either of those falls
        /// through to the default text in CheckStatucCode.
        /// </summary>
        const string RegistrationGeneralErrorCode = "400";
        const string RegistrationAccessErrorCode = "403";
        const string RegistrationMethodUnavailableErrorCode = "404";
        const string RegistrationRateLimitReachedCode = "429";
        const string RegistrationRateLimitReachedCaptchaRequiredCode = "449";
        const string RegistrationServerFailureCode = "500";
        const string RegistrationServerNotAvailableErrorCode = "503";
        const string RegistrationConnectionFailedCode = "705";
        const string RegistrationInvalidCredentialsCode = "706";
        const string RegistrationDatabaseFailureCode = "707";
        const string RegistrationUnsupportedDomainCode = "708";
        const string RegistrationOtherFailureCode = "709";
        const string RegistrationExtraAuthErrorCode = "710";
        const string RegistrationIMAPIsDisabledCode = "712";
        const string RegistrationIMAPIsUnavailableCode = "713";
        /// <summary>
        /// ErrorFromResponse handles 801 and 808 before the table lookup, and 808 has no entry in
        /// the table in CheckStatucCode.
        /// </summary>
        const string RegistrationMoreInfoRequiredCode = "801";
        const string RegistrationIsGoogleOAuthAccountCode = "802";
        const string RegistrationAccountBlockedCode = "803";
        const string RegistrationIMAPCollectorIsBlockedCode = "804";
        const string RegistrationIsOutlookOAuth2AccountCode = "805";
        const string RegistrationLockAccountCode = "806";
        const string RegistrationSecStepAccountCode = "808";
        const string RegistrationServerNotFoundError = "404";
        const string RegistrationConnectionTimeoutError = "408";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Holds the client from the latest WrapCallbackRequest call. It stays null until the first
        /// request, which is why Cancel checks it. Login reads the Mpop cookie from its
        /// CookieContainer after that request returns.
        /// </summary>
        Telderia.Api.Network.CookieAwareWebClient _client;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Email and password are both URL-encoded into the query string, so a password holding
        /// &amp; or + cannot split the parameters. The email also becomes the Account of the
        /// AccountInfo returned on success.
        /// </summary>
        public async Task<CallbackResult<AccountInfo>> PasswordLogin(string email, string password)
        {
            var url = string.Format("/cgi-bin/auth?Login={0}&Password={1}&simple=1&mob_json=1", HttpUtility.UrlEncode(email), HttpUtility.UrlEncode(password));
            return await Login(url, email);
        }


        /// <summary>
        /// The uri is used as given, with no encoding, since it comes from the X-Auth-URI header
        /// returned by GetAuthUri. The account name falls back from UserEmail.Email to
        /// UserEmail.Emails.Account only when the first is null; an empty string is kept as it is.
        /// </summary>
        public async Task<CallbackResult<AccountInfo>> OAuth2Login(string uri, ProfileInfo profileInfo)
        {
            return await Login(uri, profileInfo.UserEmail.Email ?? profileInfo.UserEmail.Emails.Account);
        }

        /// <summary>
        /// A recognized status header takes priority and yields Failed with an Errors object.
        /// Otherwise only a Successful transport result with a JArray body is inspected, and its
        /// third element decides: "Ok=1" builds the account, "Ok=0" gives InvalidLogin, anything
        /// else gives Failed. Any other transport result passes through unchanged with no
        /// ResultObject.
        /// </summary>
        async Task<CallbackResult<AccountInfo>> Login(string url, string email)
        {
            // The Json result type asks the client to parse the body, and empty content goes with
            // the GET.
            var mpopResult = await WrapCallbackRequest(url, string.Empty, "GET", TypeResults.Json);

            // Starting from the transport result lets network failures reach the caller unchanged
            // when no header error and no JSON verdict override them.
            var result = new CallbackResult<AccountInfo> { Result = mpopResult.Result };

            var error = ErrorFromResponse(mpopResult.Headers);
            if (error != null)
            {
                result.Result = CallbackResults.Failed;
                // ErrorBody carries the response body text next to the mapped ErrorText, so
                // callers can see both.
                error.ErrorBody = mpopResult.ResultObject.ToString();
                result.Error = error;
                return result;
            }

            if (mpopResult.Result == CallbackResults.Successful)
            {
                // A body that is not a JSON array leaves the result Successful with a null
                // ResultObject.
                var jsonResult = mpopResult.ResultObject as JArray;
                if (jsonResult != null)
                {
                    // Element 2 is checked by substring, and "Ok=1" is tested before "Ok=0", so
                    // text containing both markers counts as a success.
                    var details = jsonResult[2].ToString();
                    if (details.Contains("Ok=1"))
                    {
                        try
                        {
                            // Element 3 is turned back into JSON text and deserialized into
                            // SignTokens; any exception here is caught below.
                            var accountObj = JsonConvert.DeserializeObject<SignTokens>(jsonResult[3].ToString());

                            // The cookie is read from the client's container for the service host,
                            // not from the response headers. When no Mpop cookie is present,
                            // CookieToken becomes an empty string rather than null.
                            var cookie = _client.CookieContainer.GetCookies(new Uri("https://aj.postbox.example"))["Mpop"];
                            result.ResultObject = new AccountInfo
                            {
                                Account = email,
                                Tokens = new Tokens
                                {
                                    SignTokens = accountObj,
                                    CookieToken = cookie != null ? cookie.Value : string.Empty
                                }
                            };
                        }
                        catch (Exception)
                        {
                            // A token object that fails to deserialize is reported as ServerError
                            // rather than Failed, so callers can tell a bad body from a refusal.
                            result.Result = CallbackResults.ServerError;
                        }
                    }
                    else if (details.Contains("Ok=0"))
                    {
                        result.Result = CallbackResults.InvalidLogin;
                    }
                    else
                    {

                        // Text with neither marker, an empty element for example, gives Failed
                        // with no Errors object attached, unlike the header case above.
                        result.Result = CallbackResults.Failed;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Exchanges a refresh token for a sign-in URI: it POSTs a form to oAuthTokenUrl and
        /// completes with the X-Auth-URI response header. A TaskCompletionSource bridges the
        /// Begin/End callbacks to a Task. The request does not use _client, so Cancel cannot abort
        /// it. A missing header and a WebException both produce null, which
        /// OAuth2AccountProvider.Login treats as InvalidLogin.
        /// </summary>
        public Task<string> GetAuthUri(string oAuthTokenUrl, ProfileInfo profileInfo, string clientId, string clientSecret, List<string> scopes, string redirectUrl)
        {
            var tcs = new TaskCompletionSource<string>();

            // Scopes are joined with an encoded space, so ["a","b"] becomes "a%20b". The other
            // form values are inserted as given.
            var scope = string.Join("%20", scopes);
            // redirect_uri is added only when the token URL contains "outlook" (a case-sensitive
            // match); other token URLs get the form without it.
            var parameters = string.Format(
                "client_id={0}&client_secret={1}&refresh_token={2}&scope={3}{4}&simple=1&mob_json=1",
                clientId,
                clientSecret,
                profileInfo.GoogleToken.RefreshToken,
                scope,
                oAuthTokenUrl.Contains("outlook") ? string.Format("&redirect_uri={0}", redirectUrl) : string.Empty);
            var request = WebRequest.Create(oAuthTokenUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            // The request object travels as AsyncState, and each callback recovers it by casting;
            // WebRequest.Create returns an HttpWebRequest for http and https URLs, so the casts
            // hold for those.
            request.BeginGetRequestStream(asyncresult =>
            {
                var r = (HttpWebRequest)asyncresult.AsyncState;
                // The whole body is written and the stream closed before BeginGetResponse is
                // called, because the request is sent only after its request stream is finished.
                using (var requestStream = r.EndGetRequestStream(asyncresult))
                {
                    var data = Encoding.UTF8.GetBytes(parameters);
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();
                }



                r.BeginGetResponse(asyncresponse =>
                {
                    var rs = (HttpWebRequest)asyncresponse.AsyncState;
                    try
                    {
                        // EndGetResponse throws WebException for error statuses as well as for
                        // connection failures, and the catch below handles both.
                        using (var response = (HttpWebResponse)rs.EndGetResponse(asyncresponse))
                        {
                            if (response.Headers != null)
                            {
                                // The header indexer returns null for an absent header, the same
                                // value a failure produces.
                                tcs.SetResult(response.Headers["X-Auth-URI"]);
                            }
                        }
                    }
                    catch (WebException)
                    {
                        // An error status or a failed connection completes it with null too.
                        tcs.SetResult(null);
                    }
                }, r);
            }, request);

            // The task is returned before the request finishes; awaiting it waits for one of the
            // SetResult calls above.
            return tcs.Task;
        }

        /// <summary>
        /// Aborts only the client last created by WrapCallbackRequest. The request in GetAuthUri
        /// and the local client in GetCaptchaImageAsync are out of its reach.
        /// </summary>
        public void Cancel()
        {
            if (_client != null)
            {
                _client.Abort();
            }
        }

        /// <summary>
        /// Each call creates a fresh Auth client for the url and stores it in _client before
        /// sending. It then bridges the callback-based ProcessUploadStringAsync to a Task by
        /// passing SetResult of the completion source as the callback, so the caller gets exactly
        /// the CallbackResult the client produced, Headers included.
        /// </summary>
        async Task<CallbackResult<object>> WrapCallbackRequest(string url, object content, string method = "GET", TypeResults typeResult = TypeResults.String)
        {
            _client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.Auth, RequestContext.UiAuth, url, null);
            var taskCompletionSource = new TaskCompletionSource<CallbackResult<object>>();
            _client.ProcessUploadStringAsync(method, content, taskCompletionSource.SetResult, typeResult);
            return await taskCompletionSource.Task;
        }

        /// <summary>
        /// Returns null when there is no header collection or no status value, and Login reads null
        /// as no error. Any other status yields an Errors object, because CheckStatucCode always
        /// returns one, so an unknown status such as "999" still makes Login return Failed.
        /// </summary>
        Errors ErrorFromResponse(WebHeaderCollection headers)
        {
            if (headers == null)
            {
                return null;
            }

            var status = headers[SWAStatusHeaderName];
            if (string.IsNullOrEmpty(status))
            {
                return null;
            }


            // 801 gets the XSWAStatus707 text; Code stays null and Type keeps its default value.
            if (status.Equals(RegistrationMoreInfoRequiredCode))
            {
                return new Errors()
                {
                    ErrorText = AuthString.XSWAStatus707
                };
            }

            // For 808 the ErrorText is the raw Set-Cookie header value rather than a localized
            // message, and it is null if that header is absent.
            if (status.Equals(RegistrationSecStepAccountCode))
            {
                var error = headers["Set-Cookie"];
                return new Errors()
                {
                    ErrorText = error
                };
            }
            return CheckStatucCode(status);
        }

        /// <summary>
        /// Builds the list anew on every call and returns the entry whose Code equals the status
        /// exactly. Several codes share a text: 707, 709 and 802 use XSWAStatus707; 706 and 710 use
        /// XSWAStatus706; 803 and 804 use XSWAStatus803.
        /// </summary>
        Errors CheckStatucCode(string swastatus)
        {
            var codes = new List<Errors>
                            {
                                new Errors
                                {
                                    Code = RegistrationGeneralErrorCode,
                                    ErrorText = AuthString.XSWAStatus400,
                                    Type = ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationAccessErrorCode,
                                    ErrorText = AuthString.XSWAStatus403,
                                    Type = ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationMethodUnavailableErrorCode,
                                    ErrorText = AuthString.XSWAStatus404,
                                    Type = ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationRateLimitReachedCode,
                                    ErrorText = AuthString.XSWAStatus429,
                                    Type = ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationRateLimitReachedCaptchaRequiredCode,
                                    ErrorText =AuthString.XSWAStatus449,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationServerFailureCode,
                                    ErrorText =AuthString.XSWAStatus500,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationServerNotAvailableErrorCode,
                                    ErrorText =AuthString.XSWAStatus503,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationConnectionFailedCode,
                                    ErrorText =AuthString.XSWAStatus705,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationInvalidCredentialsCode,
                                    ErrorText =AuthString.XSWAStatus706,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationDatabaseFailureCode,
                                    ErrorText =AuthString.XSWAStatus707,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationUnsupportedDomainCode,
                                    ErrorText =AuthString.XSWAStatus708,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationOtherFailureCode,
                                    ErrorText =AuthString.XSWAStatus707,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationExtraAuthErrorCode,
                                    ErrorText =AuthString.XSWAStatus706,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationIMAPIsDisabledCode,
                                    ErrorText =AuthString.XSWAStatus712,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationIMAPIsUnavailableCode,
                                    ErrorText =AuthString.XSWAStatus713,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationIsGoogleOAuthAccountCode,
                                    ErrorText =AuthString.XSWAStatus707,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationAccountBlockedCode,
                                    ErrorText =AuthString.XSWAStatus803,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationIMAPCollectorIsBlockedCode,
                                    ErrorText =AuthString.XSWAStatus803,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationIsOutlookOAuth2AccountCode,
                                    ErrorText =AuthString.XSWAStatus805,
                                    Type =ErrorType.Auth
                                },
                                new Errors
                                {
                                    Code = RegistrationLockAccountCode,
                                    ErrorText = AuthString.XSWAStatus806,
                                    Type =ErrorType.Auth
                                }
                            };
            // FirstOrDefault returns the first entry whose Code matches. An unmatched status, such
            // as "999", gets a fallback with the XSWAStatus707 text, type Auth and a null Code.
            var error = codes.FirstOrDefault(x => x.Code.Equals(swastatus));
            if (error == null)
            {
                error = new Errors();
                error.ErrorText = AuthString.XSWAStatus707;
                error.Type = ErrorType.Auth;
            }
            return error;
        }

        /// <summary>
        /// Collect, smtp and user are each serialized to JSON and then URL-encoded into the form.
        /// The code parameter is added only when Code is non-empty: Code "abc" adds
        /// "&amp;code=abc", and a null or empty Code adds nothing. Code is inserted without
        /// encoding. The response body is parsed into DomenSettingsResponse and its Status decides
        /// whether an error replaces the transport Result.
        /// </summary>
        public async Task<CallbackResult<object>> SendDomainSettings(Settings settings)
        {
            var param = string.Format("collect={0}&smtp={1}&user={2}{3}",
                    HttpUtility.UrlEncode(JsonConvert.SerializeObject(settings.Collect)),
                    HttpUtility.UrlEncode(JsonConvert.SerializeObject(settings.Smtp)),
                    HttpUtility.UrlEncode(JsonConvert.SerializeObject(settings.User)),
                    string.IsNullOrEmpty(settings.Code) ? "" : string.Format("&code={0}", settings.Code)
                    );
            // Uses the default TypeResults.String, and the body is then parsed from the text of
            // ResultObject.
            var result = await WrapCallbackRequest("/api/v1/user/signup/external/unknown", param, "POST");
            var domainResponsResult = JsonConvert.DeserializeObject<DomenSettingsResponse>(result.ResultObject.ToString());
            // A null from the handler means status 200, and the transport Result is then returned
            // unchanged.
            var er = HandleSendDomenSettinsError(domainResponsResult);
            if (er != null)
            {
                result.Result = CallbackResults.Failed;
                result.Error = er;
            }
            return result;

        }

        /// <summary>
        /// Returns null only for status 200. Every other status returns an Errors of type
        /// DomainSettings, filled in by the matching branch below. A status with no branch, 401 for
        /// example, returns that object with both Code and ErrorText null.
        /// </summary>
        Errors HandleSendDomenSettinsError(DomenSettingsResponse result)
        {
            var error = new Errors()
            {
                Type = ErrorType.DomainSettings
            };

            if (result.Status == 200)
                return null;

            if (result.Status == 500)
            {
                error.Code = RegistrationServerFailureCode;
                // Body text is searched in this order, so a body naming both collect_auth_fail and
                // smtp_auth_fail gets the collect text. exists_domain gives an empty ErrorText but
                // still returns an error, so the caller sees Failed.
                if (result.Body.ToString().Contains("exists_domain"))
                {
                    error.ErrorText = string.Empty;
                }
                else if (result.Body.ToString().Contains("collect_auth_fail"))
                {
                    error.ErrorText = AuthString.DomenSettings500;
                    error.ErrorBody = result.Body.ToString();
                }
                else if (result.Body.ToString().Contains("smtp_auth_fail"))
                {
                    error.ErrorText = AuthString.DomenSettingsSmtp500;
                    error.ErrorBody = result.Body.ToString();
                }
                else if (result.Body.ToString().Contains("collect_timeout"))
                {
                    error.ErrorText = AuthString.DomenSettingsTimeout;
                }
                else if (result.Body.ToString().Contains("smtp_timeout"))
                {
                    error.ErrorText = AuthString.DomenSettingsSmtpTimeout;
                }
                else
                {
                    error.ErrorText = AuthString.DomenSettingsUnknown;
                }
            }

            if (result.Status == 400)
            {
                error.Code = RegistrationGeneralErrorCode;
                // For 400 the body is parsed again into Body, whose fields are non-null only for
                // the fields the server reported. Each reported port or server adds one localized
                // line to ErrorText and one short name to ErrorBody. Flagged smtp.port and
                // smtp.server, for example, give two lines in each. CollectSsl is not examined.
                var bodyresult = JsonConvert.DeserializeObject<Body>(result.Body.ToString());
                var errorText = new StringBuilder();
                var errorBody = new StringBuilder();

                if (bodyresult.CollectPort != null)
                {
                    errorText.Append(string.Format(AuthString.DomenSettingsIncorrectField, AuthString.IncomingPort) + "\n");
                    errorBody.Append("collectPort" + " \n");
                }
                if (bodyresult.CollectServer != null)
                {
                    errorText.Append(string.Format(AuthString.DomenSettingsIncorrectField, AuthString.IncomingHost) + "\n");
                    errorBody.Append("collectServer" + " \n");
                }
                if (bodyresult.SmtpPort != null)
                {
                    errorText.Append(string.Format(AuthString.DomenSettingsIncorrectField, AuthString.OutgoingPort) + "\n");
                    errorBody.Append("smtpPort" + " \n");
                }
                if (bodyresult.SmtpServer != null)
                {
                    errorText.Append(string.Format(AuthString.DomenSettingsIncorrectField, AuthString.OutgoingHost) + "\n");
                    errorBody.Append("smtpServer" + " \n");
                }

                error.ErrorText = errorText.ToString();
                error.ErrorBody = errorBody.ToString();
            }

            // 429, 503, 404 and 408 each set a code and a text. 404 and 408 reuse
            // RegistrationServerNotAvailableErrorCode, so only ErrorText tells those cases apart
            // from 503.
            if (result.Status == 429)
            {
                error.Code = RegistrationRateLimitReachedCode;
                error.ErrorText = AuthString.DomenSettingsCaptcha;
            }

            if (result.Status == 503)
            {
                error.Code = RegistrationServerNotAvailableErrorCode;
                error.ErrorText = AuthString.DomenSettingsServerUnavailable;
            }

            if (result.Status == 404)
            {
                error.Code = RegistrationServerNotAvailableErrorCode;
                error.ErrorText = AuthString.DomenSettingsServerNotFound;
            }

            if (result.Status == 408)
            {
                error.Code = RegistrationServerNotAvailableErrorCode;
                error.ErrorText = AuthString.DomenSettingsServerConnectTimeout;
            }
            return error;
        }

        /// <summary>
        /// Fetches the captcha image with a local client that Cancel cannot reach. It asks for a
        /// Stream result and copies it into a byte array before completing the task. If the
        /// response holds no stream, the task still completes, with ServerError.
        /// </summary>
        public async Task<CallbackResult<byte[]>> GetCaptchaImageAsync()
        {
            var taskCompletionSource = new TaskCompletionSource<CallbackResult<byte[]>>();

            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.Captcha, RequestContext.UiAuth,
                "https://captcha.example/c/2", null);

            client.ProcessUploadStringAsync("GET", string.Empty, response =>
            {
                var result = new CallbackResult<byte[]>();

                var imageStream = response.ResultObject as System.IO.Stream;
                // A response that is not a stream is reported as ServerError with no image bytes.
                if (imageStream == null)
                {
                    result.Result = CallbackResults.ServerError;
                    taskCompletionSource.SetResult(result);
                    return;
                }

                using (var ms = new System.IO.MemoryStream())
                {
                    // Copying into a MemoryStream gives the full image as one array, whether or
                    // not the source stream can seek.
                    imageStream.CopyTo(ms);

                    result.Result = CallbackResults.Successful;
                    result.ResultObject = ms.ToArray();

                    taskCompletionSource.SetResult(result);
                }

            }, TypeResults.Stream);

            return await taskCompletionSource.Task;
        }

        #endregion Methods
    }

    /// <summary>
    /// Shape of the signup response. Status is the number that HandleSendDomenSettinsError checks.
    /// Body stays an untyped object so the 500 branch can search it as text and the 400 branch can
    /// parse it again into Body.
    /// </summary>
    public class DomenSettingsResponse
    {
        [DataMember(Name = "body")]
        public object Body { get; set; }

        [DataMember(Name = "email")]
        public object Email { get; set; }

        [DataMember(Name = "status")]
        public int Status { get; set; }

        [DataMember(Name = "htmlencoded")]
        public bool HtmlEncoded { get; set; }
    }

    /// <summary>
    /// Result of checking each field: a property is non-null only when the server reported that
    /// field, and that is what the 400 branch tests.
    /// </summary>
    [DataContract(Name = "body")]
    public class Body
    {
        [DataMember(Name = "smtp.port")]
        public BodyResponse SmtpPort { get; set; }

        [DataMember(Name = "smtp.server")]
        public BodyResponse SmtpServer { get; set; }

        [DataMember(Name = "collect.ssl")]
        public BodyResponse CollectSsl { get; set; }

        [DataMember(Name = "collect.port")]
        public BodyResponse CollectPort { get; set; }

        [DataMember(Name = "collect.server")]
        public BodyResponse CollectServer { get; set; }
    }

    /// <summary>
    /// Holds the value and message for one reported field; the code above only tests whether the
    /// object is present.
    /// </summary>
    public class BodyResponse
    {
        [DataMember(Name = "value")]
        public object Value { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Error record used by both flows. Code holds the status as text and is null for 801, 808 and
    /// unknown statuses. ErrorText is the message to display, ErrorBody carries raw detail, and
    /// Type separates login errors from domain-settings errors.
    /// </summary>
    public class Errors
    {
        public string Code { get; set; }

        public string ErrorText { get; set; }

        public ErrorType Type { get; set; }

        public string ErrorBody { get; set; }
    }

    /// <summary>
    /// Incoming server settings, sent as the JSON collect field; the 400 branch reports its port
    /// and server as the incoming ones.
    /// </summary>
    [DataContract(Name = "collect")]
    public class Collect
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "server")]
        public string Server { get; set; }

        [DataMember(Name = "port")]
        public string Port { get; set; }

        [DataMember(Name = "ssl")]
        public bool Ssl { get; set; }
    }

    /// <summary>
    /// Outgoing server settings, sent as the JSON smtp field and reported as the outgoing port and
    /// host on a 400.
    /// </summary>
    [DataContract(Name = "smtp")]
    public class Smtp
    {
        [DataMember(Name = "port")]
        public string Port { get; set; }

        [DataMember(Name = "ssl")]
        public bool Ssl { get; set; }

        [DataMember(Name = "server")]
        public string Server { get; set; }
    }

    /// <summary>
    /// Credentials sent inside the JSON user field of the signup form.
    /// </summary>
    [DataContract(Name = "user")]
    public class User
    {
        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }
    }

    /// <summary>
    /// Input to SendDomainSettings. Each of the three objects is serialized to JSON on its own, and
    /// Code is optional.
    /// </summary>
    public class Settings
    {
        public Collect Collect { get; set; }

        public Smtp Smtp { get; set; }

        public User User { get; set; }

        public string Code{ get; set;}
    }

    /// <summary>
    /// Signs in through an OAuth2 provider: its browser view yields a profile with a refresh token,
    /// which the service exchanges (at OAuthTokenUrl) for a sign-in link. The refresh token is kept
    /// as the account's password to renew the session.
    /// </summary>
    public class OAuth2AccountProvider : AccountProviders.AccountProvider
    {
        /// <summary>
        /// These are set on the login view in Init and passed to GetAuthUri in Login, so the token
        /// exchange uses the same client values the view was given.
        /// </summary>
        public const string ClientId = "telderia-wp";
        public const string ClientSecret = "telderia-wp-secret";
        public const string RedirectUrl = "https://oauth.postbox.example/redirect";
        public const string OAuthTokenUrl = "https://aj.postbox.example/cgi-bin/oauth2_token";

        /// <summary>
        /// The URL and scope properties below are copied into the view in Init, so a subclass must
        /// set them before Init runs or the view receives null.
        /// </summary>
        protected OAuth2AccountProvider(AccountProviderType providerType, params string[] providerDomains)
            : base(providerType, providerDomains)
        {
        }

        protected string AuthorizationUrl { get; set; }
        protected string TokenUrl { get; set; }
        protected string UserProfileUrl { get; set; }
        protected List<string> Scopes { get; set; }
        protected string MoreAuthParameters { get; set; }

        /// <summary>
        /// Callers cannot await this async void method. The view must implement IOAuthUserControl
        /// or the cast throws. Launch starts before Load, and its task is awaited only after Load
        /// returns; the resulting profile goes to OnAccountInfoFulled.
        /// </summary>
        public override async void Init(AccountViews.ILoginView view)
        {
            base.Init(view);
            var control = (AccountViews.IOAuthUserControl)view;
            control.ClientId = ClientId;
            control.ClientSecret = ClientSecret;
            control.RedirectUrl = RedirectUrl;
            control.TokenUrl = TokenUrl;
            control.UserProfileUrl = UserProfileUrl;
            control.AuthorizationUrl = AuthorizationUrl;
            control.OAuthTokenUrl = OAuthTokenUrl;
            control.Scopes = Scopes;
            control.MoreAuthParameters = MoreAuthParameters;
            var profile = control.Launch();
            control.Load();
            OnAccountInfoFulled(await profile);
        }

        /// <summary>
        /// Checks the network first, then exchanges the profile's refresh token for a sign-in URI.
        /// A null URI, from any exchange failure or a missing header, becomes InvalidLogin with no
        /// login attempt. The refresh token is then passed to Complete along with the login result.
        /// </summary>
        public override async Task<CallbackResult<AccountInfo>> Login(ProfileInfo info)
        {
            if (!NetworkHelper.IsNetworkAvailable)
            {
                return new CallbackResult<AccountInfo> { Result = CallbackResults.NoNetwork };
            }
            // One local LoginWebClient serves both the exchange and the login, so nothing outside
            // this method can Cancel it.
            var loginWebClient = new LoginWebClient();
            var uri = await loginWebClient.GetAuthUri(OAuthTokenUrl, info, ClientId, ClientSecret, Scopes, RedirectUrl);
            if (uri == null)
            {
                return new CallbackResult<AccountInfo> { Result = CallbackResults.InvalidLogin };
            }
            return Complete(await loginWebClient.OAuth2Login(uri, info), info.GoogleToken.RefreshToken);
        }
    }
}
