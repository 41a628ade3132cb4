/*
 * Each call makes one POST: the form-encoded refresh request goes to TokenUrl, and the JSON reply
 * is deserialized into a GoogleToken whatever the provider. ClientId, ClientSecret and TokenUrl
 * must be set before calling; the refresh does not read RedirectUrl.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telderia.Api.Network;
using Telderia.Model;

namespace DorvaTec.AccountViews
{
    /// <summary>
    /// Exchanges an OAuth2 refresh token for a new access token at TokenUrl.
    /// </summary>
    public class OAuth2LoginClient
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUrl { get; set; }
        public string TokenUrl { get; set; }

        public async Task<CallbackResult<GoogleToken>> RefreshAccessToken(string refreshToken)
        {
            // Each value is URL-encoded, so an & or = inside a token or secret cannot split the
            // form body.
            var body = string.Format("refresh_token={0}&client_id={1}&client_secret={2}&grant_type=refresh_token",
                WebUtility.UrlEncode(refreshToken), WebUtility.UrlEncode(ClientId), WebUtility.UrlEncode(ClientSecret));
            // A null or malformed TokenUrl throws here, before the try, so the caller gets the
            // exception rather than a Failed result.
            var request = WebRequest.Create(TokenUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            try
            {
                var data = Encoding.UTF8.GetBytes(body);
                using (var stream = await request.GetRequestStreamAsync())
                {
                    stream.Write(data, 0, data.Length);
                }
                // Error statuses arrive as WebException from GetResponseAsync and become Failed;
                // only WebException is caught, so other exceptions, such as JSON parse errors,
                // reach the caller.
                using (var response = await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var token = JsonConvert.DeserializeObject<GoogleToken>(reader.ReadToEnd());
                    return new CallbackResult<GoogleToken> { Result = CallbackResults.Successful, ResultObject = token };
                }
            }
            catch (WebException)
            {
                return new CallbackResult<GoogleToken> { Result = CallbackResults.Failed };
            }
        }
    }
}
