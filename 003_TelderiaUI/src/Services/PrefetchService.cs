/*
 * Loads mail bodies, folder header lists and image attachments into the cache ahead of use,
 * working through one shared queue of tasks. Entry points add tasks, mostly at the head, then
 * start a chain: Prefetch peeks at the head task and hands it to a handler, which removes it and
 * starts an asynchronous request. The request's callback calls Prefetch again while tasks remain,
 * so a chain has one request in flight at a time. The _prefetcherLaunched flag and a named mutex
 * keep a second chain from starting. A failed task goes back to the head and is retried after a
 * pause, up to five times in a row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Telderia.Api;

namespace Telderia.UI.Services
{
    public class PrefetchService
    {
        /// <summary>
        /// Supplies the account, the cache and the getters that make the network requests.
        /// </summary>
        private readonly ApiHandlersFabric _apiHandlersFabric;
        /// <summary>
        /// Being named, it is shared by every Mutex opened with that name; Prefetch waits on it
        /// with a zero timeout, so a step gives up instead of blocking.
        /// </summary>
        private readonly Mutex _mutex = new Mutex(false, "syncMutex");
        /// <summary>
        /// Guards the check-and-set of _prefetcherLaunched in LaunchPrefetcher.
        /// </summary>
        private readonly object _syncKnight = new object();
        /// <summary>
        /// Static: each new instance replaces the queue in its constructor, and all instances then
        /// use that one queue.
        /// </summary>
        private static SpecialQueue<PrefetchTask> _prefetchQueue;
        /// <summary>
        /// True while a chain runs. It is cleared when a chain ends, fails or is stopped, so the
        /// next entry point can start a new chain. It is volatile because callbacks set it from
        /// other threads.
        /// </summary>
        private static volatile bool _prefetcherLaunched;
        /// <summary>
        /// Counts failures in a row. A successful step or OnFolderLaunched resets it, and
        /// TryRestartPrefetcher reads it to cap retries.
        /// </summary>
        private int _restartAttempts;
        private bool _initialPrefetch = true;
        /// <summary>
        /// Read at construction and by InitAccount; Prefetch drops the whole queue while it is
        /// null.
        /// </summary>
        private AccountInfo _accountInfo;

        public PrefetchService(ApiHandlersFabric apiHandlersFabric)
        {
            _apiHandlersFabric = apiHandlersFabric;
            _prefetchQueue = new SpecialQueue<PrefetchTask>();
            _accountInfo = _apiHandlersFabric.AccountService.AccountInfo;
        }

        public void InitAccount()
        {
            _accountInfo = _apiHandlersFabric.AccountService.AccountInfo;
        }

        public void OnFolderLaunched(string folderID, int pageNum = 1)
        {
            try
            {
                // Picks up an account that was not yet there at construction.
                if (_accountInfo == null)
                {
                    _accountInfo = _apiHandlersFabric.AccountService.AccountInfo;
                }
                // Opening a folder drops everything queued before, including other folders' tasks,
                // and restarts the retry count.
                _prefetchQueue.Clear();
                _restartAttempts = 0;

                var mailHeaders = new List<Mail>();
                // Gathers pages 1 to pageNum of the cached list, keeping only mails whose body
                // isn't cached; a pageNum below 1 adds nothing. Example: with pageNum 2, page 1
                // comes before page 2 and they keep that order at the head of the queue.
                for (int i = 1; i <= pageNum; i++)
                {
                    mailHeaders.AddRange(_apiHandlersFabric.CacheHandler.GetMailHeaderList(
                                             new GetMailListParameters()
                                                 {
                                                     Folder = new Folder() { Id = folderID },
                                                     Page = i
                                                 }).Where(x => !x.IsBodyInCache).ToList());
                }
                if (mailHeaders.Count > 0)
                {
                    AddToPrefetcher(mailHeaders, true);
                }

                LaunchPrefetcher();
            }
            catch (Exception)
            {
            }
        }

        public void OnMailOpened(Mail mailHeader)
        {
            try
            {
                // Reads the full mail from the cache only, to learn its attachments.
                var currentMail =
                    _apiHandlersFabric.CacheHandler.GetMailFull(new GetMailParameters()
                                                                    {
                                                                        MailId = mailHeader.Id
                                                                    });
                if (currentMail != null && currentMail.Attachments != null && currentMail.Attachments.Count > 0)
                {
                    var attaches = _apiHandlersFabric.CacheHandler.GetAttachesList().ToList();
                    foreach (var attach in currentMail.Attachments)
                    {
                        // An attachment is skipped when the cached attach list already has its
                        // PartID. Of the rest, only names ending in .jpg, .jpeg or .png, in any
                        // letter case, are queued.
                        if (attaches.All(x => x.PartID != attach.PartID))
                        {
                            string fileExtension = Path.GetExtension(attach.FileName).ToLower();
                            if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png")
                            {
                                // Each image goes to the head, so with several attachments the
                                // last one ends up first.
                                AddToPrefetcher(attach, currentMail.AttachmentHost);
                            }
                        }
                    }
                }

                var mailHeaders =
                    _apiHandlersFabric.CacheHandler.GetMailHeaderList(new GetMailListParameters()
                                                                          {
                                                                              Folder = new Folder() { Id = mailHeader.FolderId }
                                                                          });
                var toPrefetchList = new List<Mail>();
                // The neighbours of the opened mail in the folder's cached list are queued if
                // their bodies aren't cached. Example: at index 3, indexes 2 and 4 are checked; at
                // index 0, only index 1. If the mail isn't found, index is -1, and with two or
                // more headers the one at index 0 is checked as the next.
                int index = mailHeaders.IndexOf(mailHeader);
                if (index > 0 && !mailHeaders[index-1].IsBodyInCache)
                {
                    toPrefetchList.Add(mailHeaders[index-1]);
                }
                if (mailHeaders.Count > 1 && index < mailHeaders.Count-1 && !mailHeaders[index+1].IsBodyInCache)
                {
                    toPrefetchList.Add(mailHeaders[index + 1]);
                }
                if (toPrefetchList.Count > 0)
                {
                    // Added after the attachments, so the neighbouring mails go ahead of them.
                    AddToPrefetcher(toPrefetchList, true);
                }

                LaunchPrefetcher();
            }
            catch(Exception)
            {
            }
        }

        public void OnSearchLaunched(List<Mail> mailHeaders)
        {
            // No try is needed here: AddToPrefetcher swallows its own errors, and the chain is
            // launched even if nothing was added.
            AddToPrefetcher(mailHeaders, true);

            LaunchPrefetcher();
        }

        /// <summary>
        /// Starts a chain of steps unless one is running.
        /// </summary>
        private void LaunchPrefetcher()
        {
            // Prefetch runs inside the lock but only starts a request and returns, so a second
            // caller waits briefly and then finds the flag set.
            lock (_syncKnight)
            {
                if (_prefetcherLaunched) return;
                _prefetcherLaunched = true;
                Prefetch();
            }
        }

        /// <summary>
        /// A request already started still reaches its callback; if that request failed, the
        /// callback puts its task back at the head.
        /// </summary>
        public void StopPrefetcher()
        {
            _prefetchQueue.Clear();
            _prefetcherLaunched = false;
        }

        /// <summary>
        /// Puts the mails at the head in their given order, or at the tail. With toAddFirst, the
        /// caller's list is reversed in place. Example: [A, B, C] becomes [C, B, A], and adding C,
        /// B, A at the head leaves A, B, C in front.
        /// </summary>
        private void AddToPrefetcher(List<Mail> mailHeaders, bool toAddFirst = false)
        {
            try
            {
                if (mailHeaders.Count == 0) return;
                if (toAddFirst)
                {
                    mailHeaders.Reverse();
                }
                
                foreach (var prefetchTask in
                    mailHeaders.Select(
                        mail =>
                        new PrefetchTask()
                            {
                                Mail = mail, 
                                PrefetchType = PrefetchType.Mail
                            }))
                {
                    // An equal task already queued is removed first, so a repeated mail moves to
                    // its new place instead of appearing twice; equality is PrefetchTask.Equals.
                    if (_prefetchQueue.Contains(prefetchTask))
                    {
                        _prefetchQueue.Remove(prefetchTask);
                    }

                    if (toAddFirst)
                    {
                        _prefetchQueue.AddFirst(prefetchTask);
                    }
                    else
                    {
                        _prefetchQueue.Enqueue(prefetchTask);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Folders always go to the head in their given order, using the same reverse-then-AddFirst
        /// steps, and the caller's list is reversed in place. The chain is launched even when the
        /// list was empty or adding failed.
        /// </summary>
        public void AddToPrefetcher(List<Folder> folders)
        {
            try
            {
                if (folders.Count == 0) return;
                folders.Reverse();
                foreach (var prefetchTask in
                    folders.Select(
                        folder =>
                        new PrefetchTask() { Folder = folder, PrefetchType = PrefetchType.Folder }))
                {
                    if (_prefetchQueue.Contains(prefetchTask))
                    {
                        _prefetchQueue.Remove(prefetchTask);
                    }
                    _prefetchQueue.AddFirst(prefetchTask);
                }
            }
            catch (Exception)
            {
            }

            LaunchPrefetcher();
        }

        private void AddToPrefetcher(Attach attach, string host = null)
        {
            // With a host, the task downloads the attachment itself and is added only if no equal
            // task is queued. Without one, it downloads a preview and is added at the head with no
            // duplicate check. Host plays no part in equality.
            if (host != null)
            {
                var prefetchTask = new PrefetchTask() { Attach = attach, Host = host, PrefetchType = PrefetchType.Attach };
                if (!_prefetchQueue.Contains(prefetchTask))
                {
                    _prefetchQueue.AddFirst(prefetchTask);
                }
            }
            else
            {
                _prefetchQueue.AddFirst(new PrefetchTask() { Attach = attach, PrefetchType = PrefetchType.AttachPreview });
            }
        }

        private void Prefetch()
        {
            // If another step holds the mutex, this call returns without doing anything and
            // leaves the next entry point to start a new chain.
            if (!_mutex.WaitOne(0))
            {
                _prefetcherLaunched = false;
                return;
            }

            try
            {
                _prefetcherLaunched = true;
                AccountInfo accountInfo;
                // When offline or with nothing queued, the chain ends here; a later entry point
                // starts a new one.
                if (!NetworkHelper.IsNetworkAvailable || _prefetchQueue.Count == 0)
                {
                    _prefetcherLaunched = false;
                    return;
                }
                // The task is only peeked here. Each handler removes that task itself and puts it
                // back at the head if it fails.
                var prefetchTask = _prefetchQueue.Peek();
                accountInfo = _accountInfo;
                // Without an account the whole queue is dropped, not just this task.
                if (accountInfo == null)
                {
                    StopPrefetcher();
                    return;
                }
                // Each handler removes its task, starts a request and returns at once. So the
                // mutex is released before the callback runs, and the callback's own call to
                // Prefetch can take it again.
                switch (prefetchTask.PrefetchType)
                {
                    case PrefetchType.Folder:
                        PrefetchMailListFromFolder(prefetchTask.Folder, accountInfo);
                        break;
                    case PrefetchType.Mail:
                        PrefetchMailBody(prefetchTask.Mail, accountInfo);
                        break;
                    case PrefetchType.Attach:
                        PrefetchAttach(prefetchTask.Attach, accountInfo, prefetchTask.Host);
                        break;
                    case PrefetchType.AttachPreview:
                        PrefetchAttachPreview(prefetchTask.Attach, accountInfo);
                        break;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Also reached after the early returns inside the try; a call that failed to get
                // the mutex returned before the try and releases nothing.
                _mutex.ReleaseMutex();
            }
        }

        private void PrefetchMailListFromFolder(Folder folder, AccountInfo accountInfo)
        {
            // A new task equal to the queued one is built, so Remove finds the queued task by
            // value and the same task can be put back on failure.
            var prefetchItem = new PrefetchTask() { Folder = folder, PrefetchType = PrefetchType.Folder };
            _prefetchQueue.Remove(prefetchItem);
            // Asks the server directly and updates the messages but not the folder list.
            var parameters =
                new GetMailListParameters()
                    {
                        Source = DataSource.ServerOnly,
                        Tokens = accountInfo.Tokens,
                        Folder = folder,
                        UpdateMsgs = true,
                        UpdateFlds = false
                    };

            _apiHandlersFabric.MailListGetter.GetMailHeaderListAsync(
                RequestContext.InternalPrefetcher,
                parameters,
                x =>
                    {
                        try
                        {
                            if (x.Result == CallbackResults.Successful ||
                                x.Result == CallbackResults.Successful ||
                                x.Result == CallbackResults.NotModified)
                            {
                                // Success or NotModified clears the failure count.
                                _restartAttempts = 0;
                                // Only page 1 of the refreshed folder is queued, at the tail,
                                // behind work already waiting, once the getter has stored it.
                                x.ResultObject.CacheSaveDoneEvent.WaitOne(5000);
                                // The cache is read after the wait even if the 5-second timeout
                                // ran out first.
                                var headers = _apiHandlersFabric.CacheHandler.GetMailHeaderList(new GetMailListParameters { Folder = folder, Page = 1 });
                                var toPrefetchList = headers.Where(y => !y.IsBodyInCache).ToList();
                                if (toPrefetchList != null && toPrefetchList.Count > 0)
                                {
                                    AddToPrefetcher(toPrefetchList);
                                }
                                // The callback continues the chain itself; when nothing is left it
                                // clears the flag, so the next entry point can start a new chain.
                                if (_prefetchQueue.Count > 0)
                                {
                                    Prefetch();
                                }
                                else
                                {
                                    _prefetcherLaunched = false;
                                }
                            }
                            else
                            {
                                // The failed folder goes back to the head, ahead of anything added
                                // meanwhile, and TryRestartPrefetcher decides whether the chain
                                // goes on.
                                _prefetchQueue.AddFirst(prefetchItem);
                                _prefetcherLaunched = false;
                                TryRestartPrefetcher();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
        }

        private void PrefetchMailBody(Mail mail, AccountInfo accountInfo)
        {
            var prefetchItem = new PrefetchTask() { Mail = mail, PrefetchType = PrefetchType.Mail };
            _prefetchQueue.Remove(prefetchItem);
            // The body itself isn't read here; the callback only looks at the result code.
            _apiHandlersFabric.MailGetter.GetMailAsync(
                RequestContext.InternalPrefetcher,
                new GetMailParameters()
                {
                    MailId = mail.Id,
                    Tokens = accountInfo.Tokens
                },
                new CacheParameters()
                {
                    IsAvoidCache = true
                },
                x => 
                {
                    try
                    {
                        if (x.Result == CallbackResults.Successful || x.Result == CallbackResults.NotModified)
                        {
                            _restartAttempts = 0;
                            if (_prefetchQueue.Count > 0)
                            {
                                Prefetch();
                            }
                            else
                            {
                                _prefetcherLaunched = false;
                            }
                        }
                        else
                        {
                            _prefetchQueue.AddFirst(prefetchItem);
                            _prefetcherLaunched = false;
                            TryRestartPrefetcher();
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
        }

        private void PrefetchAttach(Attach attach, AccountInfo accountInfo, string attachmentHost)
        {
            // Keeps the host, so a retried task downloads from the same host.
            var prefetchItem = new PrefetchTask() { Attach = attach, Host = attachmentHost, PrefetchType = PrefetchType.Attach };
            _prefetchQueue.Remove(prefetchItem);
            _apiHandlersFabric.AttachGetter.DownloadAttachAsync(
                RequestContext.InternalPrefetcher,
                new AttachDownloadParameters()
                    {
                        Attach = attach,
                        Tokens = accountInfo.Tokens,
                        AttachmentHost = attachmentHost
                    },
                result =>
                    {
                        try
                        {
                            if(result.Result == CallbackResults.Successful || result.Result == CallbackResults.NotModified)
                            {
                                // Unlike the other handlers, NotModified continues the chain
                                // without clearing the failure count.
                                if (result.Result == CallbackResults.Successful)
                                {
                                    _restartAttempts = 0;
                                }
                                if (_prefetchQueue.Count > 0)
                                {
                                    Prefetch();
                                }
                                else
                                {
                                    _prefetcherLaunched = false;
                                }
                            }
                            else
                            {
                                _prefetchQueue.AddFirst(prefetchItem);
                                _prefetcherLaunched = false;
                                TryRestartPrefetcher();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
        }

        private void PrefetchAttachPreview(Attach attach, AccountInfo accountInfo)
        {
            // Preview tasks carry no host.
            var prefetchItem = new PrefetchTask() { Attach = attach, PrefetchType = PrefetchType.AttachPreview };
            _prefetchQueue.Remove(prefetchItem);
            _apiHandlersFabric.AttachGetter.DownloadAttachAsync(
                RequestContext.InternalPrefetcher,
                new AttachDownloadParameters()
                {
                    Attach = attach,
                    Tokens = accountInfo.Tokens,
                    Mode = DownloadAttachMode.Preview
                },
                result =>
                {
                    try
                    {
                        if (result.Result == CallbackResults.Successful || result.Result == CallbackResults.NotModified)
                        {
                            _restartAttempts = 0;
                            if (_prefetchQueue.Count > 0)
                            {
                                Prefetch();
                            }
                            else
                            {
                                _prefetcherLaunched = false;
                            }
                        }
                        else
                        {
                            _prefetcherLaunched = false;
                            _prefetchQueue.AddFirst(prefetchItem);
                            TryRestartPrefetcher();
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
        }

        private void TryRestartPrefetcher()
        {
            try
            {
                // Allows five retries per run of failures. Failures 1 to 4 each wait 10 s and
                // retry the head task. On the fifth, with the count at 4, the head is dropped
                // first, which is normally the task that just failed, and the next task is tried.
                // A sixth failure in a row ends the chain with the count left at 5.
                if (_restartAttempts < 5)
                {
                    if (_restartAttempts == 4)
                    {
                        _prefetchQueue.Dequeue();
                    }
                    _restartAttempts++;
                    // The sleep blocks, for 10 seconds, the thread that ran the failed request's
                    // callback.
                    Thread.Sleep(10000);
                    Prefetch();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// One unit of queued work; PrefetchType says which of the other members the handlers read.
    /// </summary>
    public class PrefetchTask
    {
        public PrefetchType PrefetchType;
        public Mail Mail { get; set; }
        public Folder Folder { get; set; }
        public Attach Attach { get; set; }
        public String Host { get; set; }

        /// <summary>
        /// Two tasks match when their type, mail, folder and attach are equal, and Host is ignored.
        /// The queue's Contains and Remove reach this through the Equals override. The static
        /// Equals calls also handle null members.
        /// </summary>
        private bool Equals(PrefetchTask other)
        {
            return PrefetchType == other.PrefetchType && Equals(Mail, other.Mail) && Equals(Folder, other.Folder) && Equals(Attach, other.Attach);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same fields as Equals, so equal tasks hash alike; unchecked lets the
                // multiplications wrap instead of throwing.
                var hashCode = ((int) PrefetchType*397) ^ (Mail != null ? Mail.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Folder != null ? Folder.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Attach != null ? Attach.GetHashCode() : 0);
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Needs the exact same type, so an instance of a derived type never equals a
            // PrefetchTask.
            if (obj.GetType() != GetType()) return false;
            return Equals((PrefetchTask) obj);
        }
    }

    /// <summary>
    /// Очередь, в которую можно добавлять элемент в голову и  конец. Each call holds the list's
    /// lock, as the entry points and the download callbacks use it from different threads.
    /// </summary>
    /// <typeparam name="T">Тип элемента в очереди</typeparam>
    public class SpecialQueue<T>
    {
        private readonly LinkedList<T> _list = new LinkedList<T>();

        /// <summary>
        /// Добавляет элемент в конец очереди
        /// </summary>
        /// <param name="t">Добавляемый элемент</param>
        public void Enqueue(T t)
        {
            lock (_list) _list.AddLast(t);
        }

        /// <summary>
        /// Добавляет элемент в голову очереди
        /// </summary>
        /// <param name="t">Добавляемый элемент</param>
        public void AddFirst(T t)
        {
            lock (_list) _list.AddFirst(t);
        }

        /// <summary>
        /// Получает количество элементов в очереди
        /// </summary>
        public int Count { get { lock (_list) return _list.Count; } }

        /// <summary>
        /// Убирает и возвращает первый элемент очереди
        /// </summary>
        /// <returns>Первый элемент очереди</returns>
        public T Dequeue()
        {
            lock (_list)
            {
                // On an empty queue First is null and this throws; Peek behaves the same way.
                T result = _list.First.Value;
                _list.RemoveFirst();
                return result;
            }
        }

        /// <summary>
        /// Возвращает первый элемент очереди
        /// </summary>
        /// <returns>Первый элемент очереди</returns>
        public T Peek()
        {
            lock (_list) return _list.First.Value;
        }

        /// <summary>
        /// Убирает указанный элемент из очереди
        /// </summary>
        /// <param name="t">Убираемый элемент</param>
        public void Remove(T t)
        {
            lock (_list)
            {
                // Removes only the first element equal to t.
                if (_list.Contains(t))
                {
                    _list.Remove(t);
                }
            }
        }

        /// <summary>
        /// Compares by the element's Equals.
        /// </summary>
        public bool Contains(T t)
        {
            lock (_list) return _list.Contains(t);
        }

        public void Clear()
        {
            lock (_list) _list.Clear();
        }
    }
}
