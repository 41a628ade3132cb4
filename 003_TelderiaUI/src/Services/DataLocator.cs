/*
 * Gives the UI access to mail data. Mail header lists are requested asynchronously through the
 * mail list getter. A folder's cached header list is edited by reading it from the cache handler,
 * changing it in memory and writing the whole list back. All work goes through handlers taken from
 * the ApiHandlersFabric passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Telderia.Api;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Toolkit;
using Toolkit.Linq;

namespace Telderia.UI.Services
{
    public class DataLocator : IDataLocator
    {
        /// <summary>
        /// Data holder that groups folder and mail collections with sign tokens, request
        /// parameters, unread and found counts, and an AutoResetEvent.
        /// </summary>
        public class MailHeaderListCallback
        {
            public ObservableCollection<Folder> Folders { get; set; }
            public ObservableCollection<Mail> Mails { get; set; }
            public SignTokens Tokens { get; set; }
            public GetMailListParameters Parameters { get; set; }
            public Int32 TotalUnread { get; set; }
            public Int32 NumberOfFound { get; set; }
            public System.Threading.AutoResetEvent CacheSaveDoneEvent { get; set; }
        }

        #region Members

        private readonly ApiHandlersFabric _apiHandlersFabric;

        private List<Folder> _folders = new List<Folder>();

        private readonly Dictionary<String, List<Mail>> _mailDictionary = new Dictionary<string, List<Mail>>();
        private readonly Dictionary<String, SilentObservableCollection<Mail>> _mailsDictionary = new Dictionary<string, SilentObservableCollection<Mail>>(); 

        #endregion

        #region Construct

        public DataLocator(ApiHandlersFabric apiHandlersFabric)
        {
            _apiHandlersFabric = apiHandlersFabric;
        }

        #endregion

        /// <summary>
        /// Empties only _mailDictionary; _folders and _mailsDictionary are left as they are.
        /// </summary>
        public void Clear()
        {
            _mailDictionary.Clear();
        }

        /// <summary>
        /// Forwards straight to the mail list getter, so the result arrives later through callback.
        /// When the caller gives no context, it defaults to UiMessages.
        /// </summary>
        public void GetMailListByFolderId(Action<CallbackResult<MailListCallback>> callback, GetMailListParameters parameters, RequestContext context = RequestContext.UiMessages)
        {
            _apiHandlersFabric.MailListGetter.GetMailHeaderListAsync(context, parameters, callback);
        }

        #region Mails

        /// <summary>
        /// Appends without checking Ids, so a header already cached for the folder is stored again.
        /// Each header's FolderId is first overwritten with folder.Id, which also changes the
        /// caller's objects.
        /// </summary>
        public void AddMailsToFolder(List<Mail> mailHeaders, Folder folder)
        {
            //загружаем список существующих писем
            var cacheMails = _apiHandlersFabric.CacheHandler.GetMailHeaderList(folder.Id);

            // A missing or empty cache entry becomes a fresh list, so AddRange and the write-back
            // always get a list.
            if ((cacheMails == null) || (cacheMails.Count == 0))
            {
                cacheMails = new List<Mail>();
            }

            foreach (var mail in mailHeaders)
            {
                mail.FolderId = folder.Id;
            }

            cacheMails.AddRange(mailHeaders);
            _apiHandlersFabric.CacheHandler.PutMailHeaderList(cacheMails, folder.Id);
        }

        public void RemoveMailsFromFolder(List<Mail> mailHeaders, Folder folder)
        {
            //загружаем список существующих писем
            var cacheMails = _apiHandlersFabric.CacheHandler.GetMailHeaderList(folder.Id);

            if ((cacheMails != null) && (cacheMails.Count != 0))
            {
                // Matches by Id only. ToList takes the matches first, because removing items from
                // cacheMails while the Where query is still enumerating it would throw.
                cacheMails.Where(x => mailHeaders.Any(y => y.Id == x.Id)).ToList().Each(x =>
                                          {
                                              cacheMails.Remove(x);
                                          });
            }

            // The list is written back even when nothing was removed.
            _apiHandlersFabric.CacheHandler.PutMailHeaderList(cacheMails, folder.Id);
        }

        /// <summary>
        /// Drops headers from the front until the summed UsefulMemorySize is at or under the limit.
        /// For example, sizes 40, 30, 50 with a limit of 80 total 120; removing the first leaves
        /// 80, which stops the loop with 30, 50 left.
        /// </summary>
        private void AdjustListToUsefulMemory(List<Mail> list, Int32 maxMemoryInBytes)
        {
            int totalSizeInBitesOfSerializedMails = list.Sum(i => i.UsefulMemorySize);
            while (totalSizeInBitesOfSerializedMails > maxMemoryInBytes)
            {
                totalSizeInBitesOfSerializedMails -= list.First().UsefulMemorySize;
                list.Remove(list.First());
            }
        }

        #endregion
    }
}
