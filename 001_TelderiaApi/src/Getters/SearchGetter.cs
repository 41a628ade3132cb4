/*
 * Runs mail searches and search suggestions against the server. A search is refused with Canceled
 * in the bin and spam folders, and with NoNetwork when offline. Otherwise a GET carries the query,
 * page, page size and the ids the caller already has cached, and the reply's rows are mapped by
 * position into Mail headers. SearchSuggest sends the query to the suggestion endpoint and returns
 * the list found in its reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telderia.Api.Getters
{
    public class SearchGetter
    {
        public void GetSearchResultAsync(RequestContext context, SearchParameters parameters,
                                        Action<CallbackResult<SearchCallback>> mailsCallback)
        {
            // With no folder set, every folder is searched and nothing is refused.
            if (parameters.Folder != null)
            {
                // The bin and spam folders are answered Canceled at once, before the network is
                // checked and with no request sent.
                if (parameters.Folder.Id.Equals(Constants.FOLDER_BIN) || parameters.Folder.Id.Equals(Constants.FOLDER_SPAM))
                {
                    CallbackResult<SearchCallback> result = new CallbackResult<SearchCallback> { Result = CallbackResults.Canceled };
                    mailsCallback(result);
                    return;
                }
            }

            if (!NetworkHelper.IsNetworkAvailable)
            {
                mailsCallback(new CallbackResult<SearchCallback> { Result = CallbackResults.NoNetwork });
                return;
            }

            // Ids ["11","12"] become "&cached_messages=11,12,", trailing comma included; with no
            // ids the parameter is left out.
            string cachedMessages = parameters.CachedId.Any()
                            ? parameters.CachedId.Aggregate("&cached_messages=", (x, y) => x + y + ",")
                            : "";
            // Uri.EscapeDataString throws ArgumentNullException when Query is null.
            var q = Uri.EscapeDataString(parameters.Query);
            var url = string.Format("/cgi-bin/gosearch?q_query={0}&page={1}&json=Y&mobile=1&mp=w8&mmp=mail&count={2}{3}", q, parameters.Page, Constants.PAGE_ITEMS_COUNT, cachedMessages);

            // Besides the cookie, the client is given the movemsg sign and token pair.
            WebClientFabric.GetWebClient(
                WebClientFabric.RequestType.SearchList,
                context, url,
                parameters.Tokens.CookieToken,
                parameters.Tokens.SignTokens.Form_Sign_Movemsg, parameters.Tokens.SignTokens.Form_Token_Movemsg, SignTokenType.Movemsg)
                .ProcessUploadStringAsync(
                "GET",
                string.Empty,
                response =>
                    {
                        var re = new CallbackResult<SearchCallback>();
                        re.Result = response.Result;
                        if (re.Result == CallbackResults.Successful)
                        {
                            var responseArray = response.ResultObject as JArray;
                            var searchCallback = new SearchCallback();
                            // Element 2 of the reply holds the total hit count at index 1 and the
                            // message rows at index 2.
                            searchCallback.NumberOfFound = (int)responseArray[2][1];
                            var messageRows = (JArray)responseArray[2][2];
                            // Rows with five or fewer elements are skipped, and the rest are read
                            // by fixed position. Text fields are URL-decoded and then
                            // HTML-decoded, so "a%26amp%3Bb" becomes "a&amp;b" and then "a&b".
                            searchCallback.MailHeaders = messageRows
                                .Cast<JArray>()
                                .Where(x => x.Count > 4)
                                .Select(
                                    x =>
                                    new Mail
                                        {
                                            Id = x[0].Value<string>(),
                                            Unread = x[1].Value<int>(),
                                            Priority = x[2].Value<int>(),
                                            Reply = x[3].Value<int>(),
                                            Forward = x[4].Value<int>(),
                                            Attachfiles = x[6].Value<int>(),
                                            Subject = HttpUtility.HtmlDecode(HttpUtility.UrlDecode(x[9].Value<string>())),
                                            DateFull = x[10].Value<long>(),
                                            To_From = HttpUtility.HtmlDecode(HttpUtility.UrlDecode(x[7].Value<string>())),
                                            From = HttpUtility.HtmlDecode(HttpUtility.UrlDecode(x[19].Value<string>())),
                                            FromFull = HttpUtility.HtmlDecode(HttpUtility.UrlDecode(x[20].Value<string>())),
                                            To = HttpUtility.HtmlDecode(HttpUtility.UrlDecode(x[22].Value<string>())),
                                            CC = HttpUtility.HtmlDecode(HttpUtility.UrlDecode(x[23].Value<string>())),
                                            Flagged = x[15].Value<int>(),
                                            FolderId = x[16].Value<string>()
                                        }).ToList();
                            re.Result = CallbackResults.Successful;
                            re.ResultObject = searchCallback;
                        }
                        mailsCallback(re);
                    }, TypeResults.Json);
        }

        /// <summary>
        /// There is no network check, and a null query is sent as empty; the callback runs only
        /// when the response is Successful.
        /// </summary>
        public void SearchSuggest(RequestContext context, SearchParameters parameters, Action<CallbackResult<SearchSuggestCallback>> suggestCallback)
        {
            // The escaped query sits between %22, the encoded double quotes, forming a one-string
            // JSON array in the data parameter.
            var url = string.Format("/cgi-bin/gosearch_ajax?ajax_call=1&func_name=ajax_suggest&data=[%22{0}%22]&ajax_call=1", Uri.EscapeDataString(parameters.Query ?? string.Empty));
            WebClientFabric.GetWebClient(
               WebClientFabric.RequestType.SendMail,
               context, url, parameters.Tokens.CookieToken)
               .ProcessUploadStringAsync(
               "GET",
               string.Empty,
               response =>
               {
                   var re = new CallbackResult<SearchSuggestCallback>();
                   re.Result = response.Result;
                   if (re.Result == CallbackResults.Successful)
                   {
                       // Element 2 of the reply holds the suggestions; a null conversion becomes a
                       // new object, and a null Response becomes an empty list.
                       SearchSuggestCallback suggestions = (response.ResultObject as JArray)[2].ToObject<SearchSuggestCallback>() ?? new SearchSuggestCallback();
                       if (suggestions.Response == null)
                       {
                           suggestions.Response = new List<Telderia.Model.SearchSuggest>();
                       }

                       re.ResultObject = suggestions;
                       suggestCallback(re);
                   }
               }, TypeResults.Json);
        }
    }
}
