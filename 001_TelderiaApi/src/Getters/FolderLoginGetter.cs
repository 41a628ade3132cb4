/*
 * Sends a folder id and password to the folder-login endpoint and reports whether the server
 * answered OK. A missing network gives NoNetwork without any request.
 */
using System;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Newtonsoft.Json.Linq;

namespace Telderia.Api.Getters
{
    public class FolderLoginGetter
    {
        public void FolderLoginAsync(RequestContext context, FolderLoginParameters parameters, Action<CallbackResult<FolderLoginCallback>> folderLoginCallback)
        {
            if (!NetworkHelper.IsNetworkAvailable)
            {
                folderLoginCallback(new CallbackResult<FolderLoginCallback> { Result = CallbackResults.NoNetwork });
                return;
            }

            // The password is escaped, with null treated as empty; the folder id is inserted as it
            // is.
            var url = string.Format("/cgi-bin/folderlogin?ajax=1&folder={0}&password={1}", parameters.Folder.Id, Uri.EscapeDataString(parameters.Password ?? string.Empty));
            WebClientFabric.GetWebClient(
                WebClientFabric.RequestType.FolderLogin,
                context, url, parameters.Tokens.CookieToken)
                .ProcessUploadStringAsync(
                "GET",
                string.Empty,
                response =>
                {
                    var callbackResult = new CallbackResult<FolderLoginCallback>();
                    callbackResult.Result = response.Result;
                    if (callbackResult.Result == CallbackResults.Successful)
                    {
                        // The reply is a JSON array whose second element is the status word; a
                        // Successful result with Result false means the server answered with
                        // something other than "ok" in any letter case.
                        var result = (response.ResultObject as JArray)[1].Value<string>();
                        callbackResult.Result = CallbackResults.Successful;
                        callbackResult.ResultObject = new FolderLoginCallback
                                               {
                                                   Result = string.Equals(result, "OK", StringComparison.InvariantCultureIgnoreCase)
                                               };
                    }
                    folderLoginCallback(callbackResult);
                }, TypeResults.Json);
        }
    }
}
