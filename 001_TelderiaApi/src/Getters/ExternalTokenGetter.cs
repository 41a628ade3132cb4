/*
 * Obtains a redirect address from an account's password in two chained POSTs. The first sends a
 * password grant to the token endpoint and reads access_token from the JSON reply. The second
 * sends that token with the client id and expects a redirect, whose target becomes RedirectUri.
 * The callback runs exactly once, with the first failing step's result or the outcome of the
 * second request.
 */
using System;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telderia.Api.Getters
{
    public class ExternalTokenGetter
    {
        /// <summary>
        /// Sent as client_id in both requests.
        /// </summary>
        private const string ClientId = "YOUR_CLIENT_ID";

        public void GetExternalTokenAsync(RequestContext context, ExternalTokenParameters parameters, Action<CallbackResult<ExternalTokenCallback>> externalTokenCallback)
        {
            var webClient = WebClientFabric.GetWebClient(WebClientFabric.RequestType.AccessToken, context, "https://auth.example/token", parameters.AccountInfo.Tokens.CookieToken);
            // The account and password are URL-encoded; the client id is inserted as it is.
            var requestParameters = string.Format("grant_type=password&username={0}&password={1}&client_id={2}", System.Net.HttpUtility.UrlEncode(parameters.AccountInfo.Account), System.Net.HttpUtility.UrlEncode(parameters.AccountInfo.Password), ClientId);
            webClient.ProcessUploadStringAsync("POST", requestParameters, response1 =>
                {
                    // A failure of the first request ends the flow here with that request's own
                    // result.
                    if (response1.Result != CallbackResults.Successful)
                    {
                        var cr = new CallbackResult<ExternalTokenCallback>
                            {
                                Result = response1.Result
                            };
                        externalTokenCallback(cr);
                        return;
                    }
                    var result = JsonConvert.DeserializeObject(response1.ResultObject as string) as JContainer;
                    // A reply that is not a JSON container, or that has no access_token, is
                    // reported as Failed.
                    if (result == null || result["access_token"] == null)
                    {
                        var cr = new CallbackResult<ExternalTokenCallback>
                                     {
                                         Result = CallbackResults.Failed
                                     };
                        externalTokenCallback(cr);
                        return;
                    }
                    var accessToken = result["access_token"].Value<string>();
                    var webClient2 = WebClientFabric.GetWebClient(WebClientFabric.RequestType.RedirectUri, context, "https://auth.example/oauth2", parameters.AccountInfo.Tokens.CookieToken);
                    // The access token is inserted without URL encoding.
                    var requestParameters2 = string.Format("access_token={0}&client_id={1}", accessToken, ClientId);
                    webClient2.ProcessUploadStringAsync("POST", requestParameters2, response2 =>
                    {
                        // The second call's status is the result: a failed link request is not
                        // reported as Successful.
                        var cr = new CallbackResult<ExternalTokenCallback>
                        {
                            Result = response2.Result,
                            ResultObject = new ExternalTokenCallback()
                        };
                        if (response2.Result == CallbackResults.Successful)
                        {
                            cr.ResultObject.RedirectUri = response2.ResultObject as string;
                            // A successful redirect with an empty target is reported as Failed.
                            if (string.IsNullOrEmpty(cr.ResultObject.RedirectUri))
                            {
                                cr.Result = CallbackResults.Failed;
                            }
                        }
                        externalTokenCallback(cr);
                    }, TypeResults.Redirect);
                }, TypeResults.String);
        }
    }
}
