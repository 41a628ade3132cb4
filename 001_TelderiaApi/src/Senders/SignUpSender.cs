using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Telderia.Api.Network;
using Telderia.Api.Parameters;

namespace Telderia.Api.Senders
{
    /// <summary>
    /// Holds the last request client so SignUpCancelAsync can abort it. A second sign-up replaces
    /// the reference, and only the newer request can then be cancelled.
    /// </summary>
    public class SignUpSender
    {
        private CookieAwareWebClient client;

        public void SingUpSendAsync(RequestContext context, SignUpParameters signUpParameters, Action<CallbackResult<string>> signUpCallback)
        {
            // Everything goes in the query string of a GET request. The values the user types are
            // URL-encoded.
            string apiAddress =
                string.Format(
                    @"https://signup.service.example/cgi-bin/reg?mobileagent=1&ID={0}&Count=1&Username={1}&RegistrationDomain={2}&Password={3}&Password_Verify={4}&Password_Question={5}&Password_Answer={6}&FirstName={7}&LastName={8}&BirthDay={9}&BirthMonth={10}&BirthYear={11}&Sex={12}&security_image_id={13}&security_image_answer={14}" +//мобильный агент
                                  @"&B1=%d0%a0%d0%b5%d0%b3%d0%b8%d1%81%d1%82%d1%80%d0%b0%d1%86%d0%b8%d1%8f"//выбор кнопки регистрация
                                  , signUpParameters.Tokens.Id//bucket
                                  , System.Net.HttpUtility.UrlEncode(signUpParameters.UserName)
                                  , System.Net.HttpUtility.UrlEncode(signUpParameters.Domain)
                                  , System.Net.HttpUtility.UrlEncode(signUpParameters.Password ?? string.Empty), System.Net.HttpUtility.UrlEncode(signUpParameters.Password ?? string.Empty)//верификация пароля и сам пароль
                                  , System.Net.HttpUtility.UrlEncode(signUpParameters.SecretQuestion)
                                  , System.Net.HttpUtility.UrlEncode(signUpParameters.SecretAnswer)
                                  , System.Net.HttpUtility.UrlEncode(signUpParameters.FirstName)
                                  , System.Net.HttpUtility.UrlEncode(signUpParameters.LastName)
                                  , signUpParameters.Birthday.Day
                                  , signUpParameters.Birthday.Month, signUpParameters.Birthday.Year
                                  , signUpParameters.IsMaleGender ? "1" : "2"
                                  , signUpParameters.Tokens.ImageId
                                  , System.Net.HttpUtility.UrlEncode(signUpParameters.Captcha));//код

            client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.SignUp, context, apiAddress, null, "", "");
            client.ProcessUploadStringAsync("GET", String.Empty, response =>
            {
                CallbackResult<string> result = new CallbackResult<string> { Result = response.Result };
                if (result.Result == CallbackResults.Successful)
                {
                    var resultObject = response.ResultObject as string ?? string.Empty;
                    try
                    {
                        // Ampersands are replaced before parsing, because a bare & would make the
                        // XML malformed.
                        var xElements = XDocument.Load(new StringReader(resultObject.Replace("&", "+"))).Root.Elements().ToList();
                        result.ResultObject = xElements[0].LastAttribute.Value;
                        // The last attribute of the first child element holds the status. Only "0"
                        // means success, and any other code is returned as the result object with
                        // Failed.
                        result.Result = result.ResultObject == "0" ? CallbackResults.Successful : CallbackResults.Failed;
                    }
                    catch (Exception)
                    {
                        // An empty body, a body that is not XML, or a root with no status element.
                        result.Result = CallbackResults.ServerError;
                    }
                }
                signUpCallback(result);
            }, TypeResults.String);
        }

        public void SignUpCancelAsync()
        {
            if (client != null)
                client.Abort();
        }
    }
}
