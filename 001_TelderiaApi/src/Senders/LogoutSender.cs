/*
 * Ends server sessions through GET requests to logout endpoints: logout of one account, logout
 * from one or all locked folders, and logout of a batch of cookies. The batch runs one request at
 * a time. DeleteCookies fills a queue and stores the final callback in fields. DeleteCookie then
 * takes one cookie, sends it, and from its response callback either calls itself again or reports
 * the cookies that failed. Both folder logouts share LogoutFolderCallback, which turns the JSON
 * reply into a bool result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telderia.Api.Network;
using Telderia.Model;
using Newtonsoft.Json.Linq;

namespace Telderia.Api.Senders
{
    public class LogoutSender
    {
        /// <summary>
        /// Final callback of the running cookie batch; DeleteCookie reads it once the queue is
        /// empty.
        /// </summary>
        private Action<List<string>> _deleteCookiesCallback;
        /// <summary>
        /// Cookies still to be logged out, shared by every step of the batch, so a new
        /// DeleteCookies call replaces the queue and callback that a running batch reads.
        /// </summary>
        private Queue<string> _cookiesForDelete;
        /// <summary>
        /// Collects cookies whose logout request did not come back Successful; it is created on the
        /// first failure and handed to the batch callback, so the callback gets null while no
        /// failure has been recorded on this instance.
        /// </summary>
        private List<string> unDeleteCookies = null;

        /// <summary>
        /// Sends the account's cookie token, or an empty cookie when the account or its tokens are
        /// null, and reports true only when the request result is Successful; the reply body is not
        /// read.
        /// </summary>
        public void Logout(RequestContext context, AccountInfo account, Action<CallbackResult<bool>> callback)
        {
            var cookie = account != null && account.Tokens != null ? account.Tokens.CookieToken : string.Empty;
            WebClientFabric.GetWebClient(WebClientFabric.RequestType.Logout, context, "/cgi-bin/logout", cookie, "", "",
                                         SignTokenType.Form)
                .ProcessUploadStringAsync("GET", string.Empty,
                                          response => callback.Invoke(new CallbackResult<bool>()
                                                                          {
                                                                              ResultObject = response.Result ==
                                                                                             CallbackResults.Successful
                                                                          }), TypeResults.StatusCode);

        }

        public void DeleteCookies(RequestContext context, List<string> cookies, Action<List<string>> callback)
        {
            _deleteCookiesCallback = callback;
            _cookiesForDelete = new Queue<string>(cookies);
            // An empty list has nothing to log out, so the callback is told at once.
            if (_cookiesForDelete.Any())
                DeleteCookie(context);
            else if (callback != null)
                callback.Invoke(unDeleteCookies);
        }

        public void LogoutFromLockFolder(RequestContext context, AccountInfo account, string folderId, Action<CallbackResult<bool>> callback)
        {
            // The folder id is put into the query string exactly as given.
            var uri = string.Format("/cgi-bin/folderlogin?ajax=1&logout_folder={0}", folderId);
            var cookie = account != null && account.Tokens != null ? account.Tokens.CookieToken : string.Empty;

            WebClientFabric.GetWebClient(WebClientFabric.RequestType.Logout, context, uri, cookie, "", "",
                                         SignTokenType.Form)
                .ProcessUploadStringAsync("GET", string.Empty,
                                          response => LogoutFolderCallback(response, callback), TypeResults.Json);

        }

        public void LogoutFromLockFolders(RequestContext context, AccountInfo account, Action<CallbackResult<bool>> callback)
        {
            var cookie = account != null && account.Tokens != null ? account.Tokens.CookieToken : null;
            WebClientFabric.GetWebClient(WebClientFabric.RequestType.Logout, context, "/cgi-bin/folderlogin?ajax=1&logout_all_folders=1", cookie, "", "",
                                         SignTokenType.Form)
                .ProcessUploadStringAsync("GET", string.Empty,
                                          response => LogoutFolderCallback(response, callback), TypeResults.Json);

        }

        /// <summary>
        /// Reports true only for a JSON array with at least two items whose item 1 is exactly "OK";
        /// e.g. [x, "OK"] gives true, while [x, "ok"], a one-item array or a non-array reply gives
        /// false. The Result field of the returned object stays at its default.
        /// </summary>
        private void LogoutFolderCallback(CallbackResult<object> response, Action<CallbackResult<bool>> callback)
        {
            var callbackResult = new CallbackResult<bool>();
            var content = response.ResultObject as JArray;
            if (content != null && content.Count > 1)
            {
                if ((content[1]).Value<string>().Equals("OK"))
                {
                    callbackResult.ResultObject = true;
                }
            }
            callback.Invoke(callbackResult);
        }
        private void DeleteCookie(RequestContext context)
        {
            if (_cookiesForDelete == null)
            {
                return;
            }

            // The queue is non-empty here: DeleteCookies starts the chain only when it has items,
            // and the response handler recurses only while items remain.
            var cookie = _cookiesForDelete.Dequeue();
            WebClientFabric.GetWebClient(WebClientFabric.RequestType.Logout, context, "/cgi-bin/logout", cookie, "", "",
                                         SignTokenType.Form)

                .ProcessUploadStringAsync("GET", string.Empty,
                                          response =>
                                              {
                                                  // Each request is sent only after the previous
                                                  // response arrives, so cookies are handled in list
                                                  // order and the callback fires once, after the last
                                                  // one.
                                                  if (response.Result != CallbackResults.Successful)
                                                  {
                                                      if (unDeleteCookies == null)
                                                      {
                                                          unDeleteCookies = new List<string>();
                                                      }
                                                      unDeleteCookies.Add(cookie);
                                                  }
                                                  if (_cookiesForDelete.Any())
                                                  {
                                                      DeleteCookie(context);
                                                  }
                                                  else
                                                  {
                                                      if (_deleteCookiesCallback != null)
                                                      {
                                                          _deleteCookiesCallback.Invoke(unDeleteCookies);
                                                      }    
                                                  }
                                              }, TypeResults.StatusCode); 
        }
    }
}
