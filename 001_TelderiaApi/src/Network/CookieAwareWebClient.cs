/*
 * Sends one HTTP GET or POST through a wrapped HttpWebRequest and reports the outcome to a
 * callback. The reply is decoded as JSON, a string, a raw stream or a redirect Location. The
 * constructor fixes the URI: it prefixes relative paths with the default secure host and port, and
 * appends form token and sign parameters. A call goes ProcessUploadStringAsync → CreateRequest →
 * (POST: BeginGetRequestStream writes the body) → BeginGetResponse → ResponseProceed. When a reply
 * looks like an authentication refusal, RenewAuth is called. Its success path stores the new
 * cookie token, rebuilds the URI with fresh sign tokens, creates a new request and repeats the
 * same call. Cookies and headers set on the client before the call are carried onto the request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using ICSharpCode.SharpZipLib.GZip;
using Telderia.Api.Parameters;
using Telderia.Api.Service;
using Telderia.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telderia.Api.Network
{
	public class CookieAwareWebClient
	{
        /// <summary>
        /// Called with the context, a success continuation that takes the new cookie token and sign
        /// tokens, and two failure continuations. Both failure continuations report NoAuth. When
        /// RenewAuth is null, a refused reply goes straight to the caller as NoAuth.
        /// </summary>
        public Action<RequestContext, Action<string, SignTokens>, Action, Action> RenewAuth;
        /// <summary>
        /// Markers searched for in reply text by IsNoAuthResponse.
        /// </summary>
        private const string NoAuth = "NoAuth";
        private const string Redirect = "Redirect";
		private readonly string _userAgent;
		private readonly bool _useGzip;
		private readonly bool _useHttps;
        /// <summary>
        /// In this class, only Cancel locks on it.
        /// </summary>
        public object sync = new object();
        public CacheHandler CacheHandler { get; set; }
        public AccountService AccountService { get; set; }
		/// <summary>
		/// CreateRequest gives this container to the request, so cookies added before a call are
		/// sent with it. SaveAccountInfo swaps it for a new container after a renewal.
		/// </summary>
		public CookieContainer CookieContainer = new CookieContainer();
		public Action _onConnectionResumedHandler;
		private readonly RequestContext _context;

		private string _formSign;
		private string _formToken;
        private SignTokenType _signTokenType;
        /// <summary>
        /// Set on the first renewal and never cleared in this class, so renewal runs at most once
        /// in the life of this client instance.
        /// </summary>
        private bool _isattempt;

		/// <summary>
		/// A URI whose first four characters are not "http" is treated as a path. For example,
		/// "/cgi-bin/x?id=5" becomes the default host, the secure port and then that path. The sign
		/// parameters are appended with "&amp;", so the URI is expected to already have a query. A
		/// string shorter than four characters makes Substring throw.
		/// </summary>
		public CookieAwareWebClient(string uriString, string useragent, bool useGzip, bool useHttps, RequestContext context, string formSign, string formToken, SignTokenType signTokenType)
		{
			_formSign = formSign;
			_formToken = formToken;
		    _signTokenType = signTokenType;

            if (uriString.Substring(0, 4) != "http")
                uriString = string.Format("{0}:{1}{2}", "https://aj.postbox.example", Constants.BASE_PORT_SECURE, uriString);
            if (_signTokenType != SignTokenType.None)
			    uriString = string.Format("{0}{1}", uriString, string.Format("&form_token={0}&form_sign={1}", _formToken, _formSign));
		    WrappedWebRequest = WebRequest.CreateHttp(uriString);

			_context = context;
            _userAgent = useragent;
			_useGzip = useGzip;
			_useHttps = useHttps;
        }

		/// <summary>
		/// Removes the client from the pool and aborts under the lock, swallowing any exception. A
		/// request that is in flight then ends in ResponseProceed with Canceled.
		/// </summary>
		public void Cancel()
		{
		    lock (sync)
		    {
			    try
			    {
				    WebClientFabric.RemoveFromPool(this);
			        Abort();
			    }
			    catch
			    {
			    }
		    }
		}

		public void Abort()
		{
			WrappedWebRequest.Abort();
		}

		/// <summary>
		/// Headers and ContentType read and write this request directly, so anything set on them
		/// shapes the next send. The renewal path replaces it with a new request.
		/// </summary>
		private HttpWebRequest WrappedWebRequest { get; set; }

		public WebHeaderCollection Headers
		{
			get
			{
				return WrappedWebRequest.Headers;
			}
			set
			{
				WrappedWebRequest.Headers = value;
			}
		}

		public string ContentType
		{
			get {
				return WrappedWebRequest.ContentType;
			}
			set
			{
				WrappedWebRequest.ContentType = value;
			}
		}

		/// <summary>
		/// Configures the existing request rather than making a new one. A Referer set by the
		/// caller is kept. Accept-Encoding gzip is requested only when enabled, and ResponseProceed
		/// decodes gzip replies either way.
		/// </summary>
		private HttpWebRequest CreateRequest(string method)
		{
			WrappedWebRequest.Method = method;

			WrappedWebRequest.Headers["pragma"] = "no-cache";
			WrappedWebRequest.Headers["cache-control"] = "no-cache";
			if (WrappedWebRequest.Headers["Referer"] == null)
				WrappedWebRequest.Headers["Referer"] = string.Format("{0}/", "https://aj.postbox.example");
			WrappedWebRequest.Headers["User-Agent"] = _userAgent;
			WrappedWebRequest.Headers[HttpRequestHeader.IfModifiedSince] = DateTime.UtcNow.ToString(CultureInfo.CurrentCulture);
			if (_useGzip)
				WrappedWebRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";

			WrappedWebRequest.CookieContainer = this.CookieContainer;

			return WrappedWebRequest;
		}

        /// <summary>
        /// Only POST and GET are sent. Any other method returns without sending or calling back.
        /// For POST, a string body is UTF-8 encoded, a byte[] is written as is, and any other type
        /// writes no body. For GET, content is not sent but is kept so that a retry can reuse it.
        /// </summary>
        public void ProcessUploadStringAsync(string method, object content, Action<CallbackResult<Object>> callback, TypeResults typeResult = TypeResults.Json)
		{
			try
			{
				HttpWebRequest webRequest = CreateRequest(method);

                // With auto-redirect off, a 302 reaches ResponseProceed, which hands back its
                // Location header.
                if (typeResult == TypeResults.Redirect)
					webRequest.AllowAutoRedirect = false;

				if (method.Equals("POST"))
				{
					// Caller-set content types are kept; this is only the default for a POST.
					if (string.IsNullOrEmpty(webRequest.ContentType))
						webRequest.ContentType = "application/x-www-form-urlencoded";

					webRequest.BeginGetRequestStream((asyncResultpost) =>
						{
                            try
                            {
                                HttpWebRequest request = (HttpWebRequest) asyncResultpost.AsyncState;
                                using (Stream stream = webRequest.EndGetRequestStream(asyncResultpost))
                                {
                                    if (content is string)
                                        content = Encoding.UTF8.GetBytes(content.ToString());
                                    var byteContent = content as byte[];
                                    if (byteContent != null)
                                    {
                                        stream.Write(byteContent, 0, byteContent.Length);
                                        stream.Close();
                                    }
                                }
                                var stateRequest = new StateRequest<object>
                                {
                                    Callback = callback,
                                    Content = content,
                                    Request = webRequest,
                                    TypeResult = typeResult
                                };
                                request.BeginGetResponse(ResponseProceed, stateRequest);
                            }
                            catch (WebException)
                            {
                                callback.Invoke(new CallbackResult<object>
                                {
                                    Result = CallbackResults.Failed
                                });
                            }
						}, webRequest);
				}
				else if (method.Equals("GET"))
				{
					var stateRequest = new StateRequest<Object>
					{
                        Callback = callback,
                        Content = content,
                        Request = webRequest,
                        TypeResult = typeResult
                    };
					// GET has no body to write, so it goes straight to waiting for the response.
					webRequest.BeginGetResponse(asyncResult => ResponseProceed(asyncResult), stateRequest);
				}
			}
			catch (WebException)
			{
                callback.Invoke(new CallbackResult<object>
				{
					Result = CallbackResults.Failed
				});
			}
		}

		/// <summary>
		/// Only a 200 is decoded. A 302 succeeds only for the Redirect type, and any other status
		/// is Failed. HttpWebRequest throws WebException for error statuses, so those replies end
		/// in the outer catch.
		/// </summary>
		private void ResponseProceed(IAsyncResult asyncResult)
		{
            var successResult = new CallbackResult<Object>();
            var stateRequest = (StateRequest<Object>) asyncResult.AsyncState;

            if (stateRequest == null)
                return;
			HttpWebRequest request = stateRequest.Request;
			Action<CallbackResult<Object>> callback = stateRequest.Callback;
            TypeResults typeResult = stateRequest.TypeResult;
            var content = stateRequest.Content;
			try
			{
				using (var response = (HttpWebResponse) request.EndGetResponse(asyncResult))
				{
					successResult.Headers = response.Headers;
					
					switch (response.StatusCode)
					{
						case HttpStatusCode.OK:
							{
								// Decoding depends only on the reply's Content-Encoding containing
								// "gzip", not on whether gzip was asked for.
								using (var reader = new StreamReader((response.Headers[HttpRequestHeader.ContentEncoding] != null && (response.Headers[HttpRequestHeader.ContentEncoding].Contains("gzip"))) ? (Stream)new GZipInputStream(response.GetResponseStream()) : response.GetResponseStream()))
								{
									try
									{
                                        Object result;
                                        switch (typeResult)
                                        {
                                            case TypeResults.Json:
                                                try
                                                {
                                                    // JSON that cannot be parsed is reported as
                                                    // ServerError rather than Failed.
                                                    result = JsonConvert.DeserializeObject(reader.ReadToEnd());
                                                }
                                                catch (JsonReaderException)
                                                {
                                                    successResult.Result = CallbackResults.ServerError;
                                                    callback.Invoke(successResult);
                                                    return;
                                                }
                                                break;
                                            case TypeResults.String:
                                                result = reader.ReadToEnd();
                                                break;
                                            case TypeResults.Stream:
                                                // The caller gets the reader's base stream, already
                                                // decompressed when gzip was used. The reader and
                                                // response are disposed as soon as the callback
                                                // returns, so the callback must read the stream
                                                // before returning, as AttachGetter does.
                                                result = reader.BaseStream;
                                                break;
                                            default:
                                                // The Redirect type, or any other type, arriving
                                                // with a 200 reply is reported as Successful with an
                                                // empty object.
                                                result = new object();
                                                break;
                                        }
                                        if (IsNoAuthResponse(typeResult, result))
                                        {
                                            // The login is renewed once per call; a call still refused
                                            // after that ends with NoAuth.
                                            if (RenewAuth != null && !_isattempt)
                                            {
                                                _isattempt = true;
                                                RenewAuth(_context, (mpop, signTokens) =>
                                                {
                                                    // The new cookie token is written into both the
                                                    // stored account and a fresh cookie container before
                                                    // the retry.
                                                    var accountInfo = AccountService.AccountInfo;
                                                    if (accountInfo != null)
                                                    {
                                                        accountInfo.Tokens.CookieToken = mpop;
                                                        SaveAccountInfo(accountInfo.Tokens);
                                                    }

                                                    // Example: "…?id=5&form_token=A&form_sign=B" is cut
                                                    // back to "…?id=5", and then the new token and sign
                                                    // are appended.
                                                    var uriString = request.RequestUri.AbsoluteUri;
                                                    // The old sign tokens, added last, are cut off before
                                                    // the new ones are added.
                                                    if (_signTokenType != SignTokenType.None)
                                                        uriString = uriString.Remove(uriString.LastIndexOf("&form_token=", StringComparison.Ordinal));
                                                    switch (_signTokenType)
                                                    {
                                                        case SignTokenType.Sentmsg:
                                                            _formToken = signTokens.Form_Token_Sentmsg;
                                                            _formSign = signTokens.Form_Sign_Sentmsg;
                                                            break;
                                                        case SignTokenType.Movemsg:
                                                            _formToken = signTokens.Form_Token_Movemsg;
                                                            _formSign = signTokens.Form_Sign_Movemsg;
                                                            break;
                                                        case SignTokenType.Bouncemsg:
                                                            _formToken = signTokens.Form_Token_Bouncemsg;
                                                            _formSign = signTokens.Form_Sign_Bouncemsg;
                                                            break;
                                                   }
                                            if (_signTokenType != SignTokenType.None)
                                                uriString = string.Format("{0}{1}", uriString,
                                                    string.Format("&form_token={0}&form_sign={1}", _formToken,
                                                        _formSign));
                                            // An HttpWebRequest cannot be reused, so a fresh one
                                            // is built for the retry, with the caller's headers.
                                            WrappedWebRequest = WebRequest.CreateHttp(uriString);
                                            // The old request's headers and content type are
                                            // copied so the retry sends the same ones.
                                            // CreateRequest then resets its fixed headers.
                                            Headers = request.Headers;
                                            ContentType = request.ContentType;

                                                    // Retries with the same method, body and callback.
                                                    ProcessUploadStringAsync(request.Method, content, callback, typeResult);
												}, () =>
                                                {
                                                    successResult.Result = CallbackResults.NoAuth;
                                                    callback.Invoke(successResult);
                                                }
                                                    ,
                                                    () =>
                                                    {
                                                        successResult.Result = CallbackResults.NoAuth;
                                                        callback.Invoke(successResult);
                                                    });
                                            }
                                            else
                                            {
                                                // The raw reply goes back with NoAuth so the caller
                                                // can inspect it.
                                                successResult.Result = CallbackResults.NoAuth;
                                                successResult.ResultObject = result;
                                                callback.Invoke(successResult);
                                            }
										}
                                        else if (typeResult == TypeResults.Json)
                                        {
                                            // JSON succeeds only as an array whose element at
                                            // index 1 is not "Error". For example, ["x","Error"]
                                            // is Failed, and a JSON object is Failed because it is
                                            // not a JArray.
                                            var jsonResult = result as JArray;
                                            if (jsonResult == null || jsonResult[1].Value<String>().Equals("Error"))
                                            {
                                                successResult.Result = CallbackResults.Failed;
                                                successResult.ResultObject = result;
                                                callback.Invoke(successResult);
                                            }
                                            else
                                            {
                                                successResult.Result = CallbackResults.Successful;
                                                successResult.ResultObject = result;
                                                callback.Invoke(successResult);
                                            }
										}
										else
										{
                                            successResult.Result = CallbackResults.Successful;
                                            successResult.ResultObject = result;
                                            callback.Invoke(successResult);
										}
									}
									catch (WebException)
									{
                                        successResult.Result = CallbackResults.Failed;
                                        callback.Invoke(successResult);
									}
								}
							}
							break;
						case HttpStatusCode.Redirect:
                            // The Location header value is returned as a string.
                            if (typeResult == TypeResults.Redirect && response.Headers["Location"] != null)
							{
                            successResult.Result = CallbackResults.Successful;
                                successResult.ResultObject = response.Headers["Location"];
                                callback.Invoke(successResult);
                            }
                            else
                            {
                                successResult.Result = CallbackResults.Failed;
                                callback.Invoke(successResult);
                            }
							break;
						default:
                            successResult.Result = CallbackResults.Failed;
                            callback.Invoke(successResult);
							break;
					}
				}
			}
			catch (WebException e)
			{
                // Abort() shows up as RequestCanceled and is reported as Canceled.
                if(e.Status == WebExceptionStatus.RequestCanceled)
                    successResult.Result = CallbackResults.Canceled;
                else
                    successResult.Result = CallbackResults.Failed;
                callback.Invoke(successResult);
			}
		}
	    /// <summary>
	    /// For JSON, element 1 of the array must contain NoAuth or Redirect. For strings, NoAuth
	    /// anywhere counts, but Redirect counts only together with "/cgi-bin/login". So "Redirect
	    /// to /cgi-bin/login" is true and "Redirect" alone is false. Stream and other non-string
	    /// results give false, so stream downloads never start a renewal.
	    /// </summary>
	    private bool IsNoAuthResponse(TypeResults typeResult, Object responseObject)
	    {
            if (typeResult == TypeResults.Json)
            {
                var jArray = responseObject as JArray;
                if (jArray != null)
                {
                    var errorString = jArray[1].Value<String>();
                    if (errorString!=null && (errorString.Contains(NoAuth)||errorString.Contains(Redirect)))
                        return true;
                }
	    }
            else
            {
                var errorString = responseObject as String;
                if (errorString == null)
	                return false;
                if (errorString.Contains(NoAuth) || (errorString.Contains(Redirect) && errorString.Contains("/cgi-bin/login")))
	             return true;
            }
	        return false;
	    }
        /// <summary>
        /// Copies login and password from the current account; AccountInfo must be non-null here.
        /// </summary>
        private AuthenticationParameters GetAuthParameters()
		{
			var accountInfo = AccountService.AccountInfo;
			var authParameters = new AuthenticationParameters
			{
				Login = accountInfo.Account,
				Password = accountInfo.Password,
			};
			return authParameters;
		}

        /// <summary>
        /// Replaces the whole cookie container with one that holds only the new Mpop cookie, then
        /// stores the tokens in the current account, which keeps the rest of its data.
        /// </summary>
        private void SaveAccountInfo(Tokens token)
        {
            CookieContainer = new CookieContainer();
            CookieContainer.Add(new Uri(string.Format("{0}/", "https://aj.postbox.example")), new Cookie("Mpop", token.CookieToken));
            var accountInfo = AccountService.AccountInfo;
            accountInfo.Tokens = token;
             AccountService.AccountInfo = accountInfo;
        }
	}
}
