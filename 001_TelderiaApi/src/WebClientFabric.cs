/*
 * Creates a configured CookieAwareWebClient for each API call and keeps a pool of clients per
 * request kind. GetWebClient appends a statistics query, passes the static configuration (user
 * agent, gzip and https switches, auth renewal callback, cache and account service) to the client,
 * and can attach a session cookie. For user-facing mail list and mail body requests, it cancels
 * the first pooled client of that kind before adding the new one. RemoveFromPool takes a client
 * out of whichever list holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telderia.Api.Network;
using Telderia.Api.Service;
using Telderia.Model;

namespace Telderia.Api
{
    public class WebClientFabric
    {
        public enum RequestType
        {
            MailList,
            SearchList,
            MailBody,
            FolderLogin,
            ContactList,
            DownloadAttach,
            UploadAttach,
            SendMail,
            UpdateFlagMove,
            Captcha,
            SignUp,
            Auth,
            PushSubscribe,
            Logout,
            AccessToken,
            RedirectUri
        }

        /// <summary>
        /// Guarded by a lock whenever it or its lists are changed, including when the list for a
        /// new type is created.
        /// </summary>
        private static readonly Dictionary<RequestType, List<CookieAwareWebClient>> RequestPool = new Dictionary<RequestType, List<CookieAwareWebClient>>();

        /// <summary>
        /// Maps each context to the value sent as request_context. A context missing from this
        /// table makes GetWebClient throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<RequestContext, string> RequestContextStrings = new Dictionary<RequestContext, string>
		{
			{RequestContext.UiAuth, "ui_auth"},
            {RequestContext.UiReg, "ui_reg"},
            {RequestContext.UiMessages, "ui_messages"},
            {RequestContext.UiMessage, "ui_message"},
            {RequestContext.UiCreate, "ui_create"},
            {RequestContext.UiFolders, "ui_folders"},
            {RequestContext.UiSettings, "ui_settings"},
            {RequestContext.UiAddressbook, "ui_addressbook"},
            {RequestContext.UiAnketa, "ui_anketa"},
            {RequestContext.UiSearchresult, "ui_searchresult"},

            {RequestContext.Internal, "internal"},
            {RequestContext.InternalPrefetcher, "internal_prefetcher"},
            {RequestContext.InternalAccountUpdateCounter, "internal_counter"},
		};

        public static string Version { get; set; }
        public static bool DontUseGzip { get; set; }
        public static bool DontUseHttps { get; set; }
        public static string STATISTICS_MP { get; set; }
        public static string UserAgent { get; set; }
        public static CacheHandler CacheHandler { get; set; }
        public static AccountService AccountService { get; set; }
        public static Action<RequestContext, Action<string, SignTokens>, Action, Action> RenewAuth = null;

        public static CookieAwareWebClient GetWebClient(RequestType requesttype, RequestContext context, string uriString, string cookieToken = null, string formSign = "", string formToken = "", SignTokenType signTokenType = SignTokenType.Form)
        {
            var statisticsSuffix = string.Format(Constants.STATISTICS_SUFFIX, STATISTICS_MP, Constants.STATISTICS_MMP, Version, RequestContextStrings[context], DateTime.Now.Ticks);
            // The separator is & when the address already has a query and ? otherwise. For
            // example, "/cgi-bin/logout" becomes "/cgi-bin/logout?mobile=1&mp=…", while
            // MAIL_LIST_NEW, which already contains ?, gets "&mobile=1…".
            var webClient = new CookieAwareWebClient(string.Format("{0}{1}{2}", uriString, uriString.Contains(@"?") ? @"&" : @"?", statisticsSuffix),
                                                        UserAgent, !DontUseGzip, !DontUseHttps, context, formSign, formToken, signTokenType) 
                                                     { RenewAuth = RenewAuth, CacheHandler = CacheHandler, AccountService = AccountService };

            lock (RequestPool)
            {
                // Creates the list for a kind seen for the first time, so the indexer below cannot
                // throw KeyNotFoundException.
                if (!RequestPool.ContainsKey(requesttype) || RequestPool[requesttype] == null)
                {
                    RequestPool[requesttype] = new List<CookieAwareWebClient>();
                }
            }

            if (requesttype == RequestType.MailList || requesttype == RequestType.MailBody)
            {
                // Prefetcher and counter-update contexts are left out, so they neither cancel a
                // pooled client nor become one that a later request cancels.
                if (context != RequestContext.InternalPrefetcher && context != RequestContext.InternalAccountUpdateCounter)
                {
                    lock (RequestPool)
                    {
                        if (RequestPool[requesttype].Count > 0)
                        {
                            // Only the first, oldest client in the list is cancelled. It stays in
                            // the list until RemoveFromPool is called for it.
                            RequestPool[requesttype].First().Cancel();
                        }
                        RequestPool[requesttype].Add(webClient);
                    }
                }
            }

            if (cookieToken != null)
            {
                // The cookie is scoped to the secure base address with a trailing slash. An empty
                // token still adds a cookie; only null skips it.
                webClient.CookieContainer.Add(new Uri(string.Format(Constants.COOKIE_URI_TEMPLATE, Constants.BASE_URI_SECURE)), new System.Net.Cookie("Mpop", cookieToken));
            }

            return webClient;
        }

        public static void RemoveFromPool(CookieAwareWebClient client)
        {
            lock (RequestPool)
            {
                // Stops at the first list that holds the client. A client that is in no list is
                // ignored.
                foreach (var list in RequestPool.Values)
                {
                    if (list.Contains(client))
                    {
                        list.Remove(client);
                        return;
                    }
                }
            }
        }
    }
}
