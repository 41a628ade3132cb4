/*
 * Loads the address book in two stages. First it reports the cached contacts with the FromCache
 * result. Then, unless only the cache was requested, it either reports NoNetwork or sends one GET
 * for the list, stores the reply in the cache handler and reports again. The callback can
 * therefore run twice per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Service;
using Telderia.Model;
using Newtonsoft.Json.Linq;

namespace Telderia.Api.Getters
{
    public class ContactsGetter
    {
        private readonly CacheHandler _cacheHandler;

        public ContactsGetter(CacheHandler cacheHandler)
        {
            _cacheHandler = cacheHandler;
        }

        public void GetContactsListAsync(RequestContext context, Tokens tokens, Action<CallbackResult<ContactsCallback>> contactCallback, bool onlyFromCache = false)
        {
            // The cache is reported before any network check, so the caller has contacts to show
            // even when offline.
            contactCallback(new CallbackResult<ContactsCallback>
                                {
                                    Result = CallbackResults.FromCache,
                                    ResultObject = new ContactsCallback { Result = _cacheHandler.GetContacts().ToList() }
                                });

            if (onlyFromCache) return;

            if (!NetworkHelper.IsNetworkAvailable)
            {
                contactCallback(new CallbackResult<ContactsCallback> { Result = CallbackResults.NoNetwork });
                return;
            }

            // Asks for page 1 with a count of 10000; string.Format has no arguments here, so it
            // returns the text as written.
            var url = string.Format("/cgi-bin/addressbook?ajax_call=1&func_name=get_list&result=nick,email,name,priority&count=10000&page=1&viewmode=l&mobile=1");

            WebClientFabric.GetWebClient(
                WebClientFabric.RequestType.ContactList,
                context, url, tokens.CookieToken)
                .ProcessUploadStringAsync(
                "GET",
                string.Empty,
                response =>
                {
                    var re = new CallbackResult<ContactsCallback>();
                    re.Result = response.Result;
                    if (re.Result == CallbackResults.Successful)
                    {
                        var responseArray = response.ResultObject as JArray;
                        // Contacts sit at index 2 of the reply array; a shorter array is
                        // reported as Failed.
                        if (responseArray != null && responseArray.Count > 2)
                        {
                            ContactsCallback contacts = responseArray[2].ToObject<ContactsCallback>();
                            // A null list is replaced with an empty one before saving, so both the
                            // cache and the caller get a list.
                            if (contacts.Result == null)
                            {
                                contacts.Result = new List<Contact>();
                            }
                            // The cache is overwritten with the server's list before the caller is
                            // told.
                            _cacheHandler.SaveContacts(contacts.Result);
                            
                            re.Result = CallbackResults.Successful;
                            re.ResultObject = contacts;
                        }
                        else
                        {
                            re.Result = CallbackResults.Failed;
                        }
                    }
                    // A non-successful response is passed on with its own result and no
                    // ResultObject.
                    contactCallback(re);
                }, TypeResults.Json);
        }
    }
}
