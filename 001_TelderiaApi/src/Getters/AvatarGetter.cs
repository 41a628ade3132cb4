/*
 * Supplies avatar bitmaps for mail addressees. An empty list gets a default image, one address
 * gets its own picture, and several get a group image. GetAvatarImage returns a bitmap at once,
 * showing the default picture, and records it in a static table keyed by address, so later calls
 * for the same key share that object. A thread-pool item then fills the bitmap from the cache
 * handler and puts this getter on a static queue. The queue is drained one getter at a time, with
 * a 100 ms pause between downloads. Each download respects a next-update time and a last-modified
 * date kept in the cache handler, and every bitmap change is posted to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Telderia.Api.Network;
using Telderia.Api.Service;
using Toolkit.Extensions;
using Toolkit.Services;

namespace Telderia.Api.Getters
{
    public class AvatarGetter
    {
        /// <summary>
        /// Holds the avatar bytes, their dates and their next-update times; every call to it passes
        /// _isAccount, so account and contact avatars are stored apart.
        /// </summary>
        private readonly CacheHandler _cacheHandler;
        private readonly string _userAgent;

        /// <summary>
        /// The bitmap this instance handed out most recently; the cache, network and fallback loads
        /// all write into whatever this field holds when they run.
        /// </summary>
        private BitmapImage _bitmap;
        /// <summary>
        /// Set by GetAvatarImage and read later by the background cache read and the queued
        /// download, which take no parameters of their own.
        /// </summary>
        private string _email;
        private string _name;
        /// <summary>
        /// Set after the cache read; when true, the download sends the cached avatar date as
        /// If-Modified-Since.
        /// </summary>
        private bool _loadedFromCache;
        /// <summary>
        /// Set only by the list overload of GetAvatarImage; it picks the table key prefix and is
        /// passed to every cache handler call.
        /// </summary>
        private bool _isAccount;

        private const string AccountAvatarKey = "accountavatar";

        /// <summary>
        /// Shared by all instances and keyed by email, or by the account prefix joined to the
        /// email; nothing here removes entries, so each key is loaded once per process.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> Loaded = new Dictionary<string, BitmapImage>();
        /// <summary>
        /// The head getter stays in the queue while its download runs and is dequeued only
        /// afterwards, which is how AddToPool can tell that a drain loop is already active.
        /// </summary>
        private static readonly Queue<AvatarGetter> Loadpool = new Queue<AvatarGetter>();
        private static BitmapImage _groupAvatar;
        private static BitmapImage _defaultAvatar;
        private static readonly Uri DefaultAvatarUri = new Uri("/Images/no_avatar90x90.png", UriKind.Relative);

        public AvatarGetter(CacheHandler cacheHandler, string userAgent)
        {
            _cacheHandler = cacheHandler;
            _userAgent = userAgent;
        }

        /// <summary>
        /// Takes cached bytes, or downloads them when the cache returns null, and decodes them into
        /// a fresh bitmap; it uses neither the shared table nor the queue, and an empty result
        /// leaves the bitmap with no source.
        /// </summary>
        public async Task<BitmapImage> GetAvatarImageAsync(string email, string name)
        {
            _bitmap = new BitmapImage { CreateOptions = BitmapCreateOptions.BackgroundCreation };
            var imageBytes = await GetAvatarDataAsync(email, name);
            if (imageBytes != null && imageBytes.Length != 0)
            {
                using (MemoryStream ms = new MemoryStream(imageBytes))
                {
                    _bitmap.SetSource(ms);
                }
            }
            return _bitmap;
        }

        public string GetAvatarSource(string email, string name)
        {
            return "https://avatars.example/pic?width=90&height=90&email=" + System.Net.HttpUtility.UrlEncode(email) +
                   "&version=4&name=" + System.Net.HttpUtility.UrlEncode(name) + "&pref=unread";
        }

        public BitmapImage GetAvatarImage(string email, string name)
        {
            // An empty email returns the shared default image, and nothing is cached or queued for
            // it.
            if (string.IsNullOrEmpty(email))
            {
                return DefaultAvatar;
            }
            // Path.Combine joins the prefix and the email with a path separator, so the account
            // avatar and a contact avatar for the same address get different keys.
            var key = _isAccount ? System.IO.Path.Combine(AccountAvatarKey, email) : email;
            if (Loaded.ContainsKey(key))
            {
                return Loaded[key];
            }

            // The bitmap goes into the table before any loading starts, so a repeated request for
            // the same key gets this object instead of starting a second load.
            _bitmap = new BitmapImage();
            Loaded[key] = _bitmap;

            _email = email;
            _name = name;
            // The default picture shows until real data arrives; LoadImageFromNetAsync compares
            // against this Uri to tell whether real data was ever set.
            _bitmap.UriSource = DefaultAvatarUri;

            // LoadImageFromCacheAsync is async void, so AddToPool runs without waiting for the
            // cache read to finish.
            ThreadPool.QueueUserWorkItem(a =>
            {
                LoadImageFromCacheAsync();
                AddToPool(this);
            });
            return _bitmap;
        }

        /// <summary>
        /// Zero entries give the default image and two or more give the group image; a single entry
        /// is split with ExtractEmail, lower-cased, and ExtractNick.
        /// </summary>
        public BitmapImage GetAvatarImage(List<string> addresseeList, bool isaccount = false)
        {
            _isAccount = isaccount;
            switch (addresseeList.Count)
            {
                case 0:
                    return DefaultAvatar;
                case 1:
                    {
                        return GetAvatarImage(addresseeList[0].ExtractEmail().ToLower(),
                                                  addresseeList[0].ExtractNick(true));
                    }
                default:
                    return GroupAvatar;
            }
        }

        /// <summary>
        /// Unlike GetAvatarImage, there is no group picture here: both an empty list and a list of
        /// several entries give the default image path.
        /// </summary>
        public string GetAvatarImageSource(List<string> addresseeList)
        {
            switch (addresseeList.Count)
            {
                case 0:
                    return DefaultAvatarUri.OriginalString;
                case 1:
                    {
                        return GetAvatarSource(addresseeList[0].ExtractEmail().ToLower(),
                                                  addresseeList[0].ExtractNick(true));
                    }
                default:
                    return DefaultAvatarUri.OriginalString;
            }
        }

        /// <summary>
        /// Under the lock the count reaches 1 only when the queue was empty, which means no drain
        /// loop is running, so one is started; otherwise the running loop will reach this getter.
        /// </summary>
        private static void AddToPool(AvatarGetter getter)
        {
            lock (Loadpool)
            {
                Loadpool.Enqueue(getter);
                if (Loadpool.Count() == 1) StartLoad();
            }
        }

        /// <summary>
        /// Downloads for the head getter, pauses, and then dequeues it; it does not exit while any
        /// getter is still queued.
        /// </summary>
        private static async void StartLoad()
        {
            while (Loadpool.Any())
            {
                await Loadpool.First().LoadImageFromNetAsync();
                // Spaces requests 100 ms apart; the sleep runs inside a task so it does not block
                // the loop's own context.
                await Task.Factory.StartNew(() => Thread.Sleep(100));
                lock (Loadpool)
                {
                    Loadpool.Dequeue();
                    // Ends under the lock once the queue is empty, so a getter enqueued after
                    // this starts a loop of its own instead of joining this one.
                    if (!Loadpool.Any()) break;
                }
            }
        }

        private async void LoadImageFromCacheAsync()
        {
            // Empty cached data comes back as null, which LoadDataToBitmap ignores.
            var cachedData = await GetAvatarDataFromCacheAsync(_email);
            _loadedFromCache = await LoadDataToBitmap(cachedData);
        }

        private async Task LoadImageFromNetAsync()
        {
            // Only when the cache load succeeded is the cached date sent, so the server can skip
            // resending an unchanged avatar; otherwise the request is unconditional.
            byte[] newdata = await DownloadAvatarAsync(_email, _name, _loadedFromCache ? _cacheHandler.GetAvatarDate(_email, _isAccount) : null);
            if (newdata != null)
            {
                await LoadDataToBitmap(newdata);
            }
            else
            {
                // A null download means it was skipped because the next-update time had not
                // passed, or the status was not 200, or the request failed; if the bitmap still
                // shows the default picture, the cache is read again on the UI thread.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                              {
                                                                  if (_bitmap.UriSource.Equals(DefaultAvatarUri))
                                                                  {
                                                                      LoadImageFromCacheAsync();
                                                                  }
                                                              });
            }
        }

        /// <summary>
        /// Decodes the data into _bitmap on the dispatcher; the result is set to true inside the
        /// posted action when decoding succeeds, and a decode failure puts the default picture
        /// back.
        /// </summary>
        private async Task<bool> LoadDataToBitmap(byte[] data)
        {
            bool result = false;
            // Payloads of 64 bytes or fewer are ignored, so a 64-byte array leaves the bitmap
            // unchanged.
            if (data != null && data.Length > 64)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                              {
                                                                  using (MemoryStream ms = new MemoryStream(data))
                                                                  {
                                                                      try
                                                                      {
                                                                          _bitmap.SetSource(ms);
                                                                          result = true;
                                                                      }
                                                                      catch (Exception)
                                                                      {
                                                                          _bitmap.UriSource = DefaultAvatarUri;
                                                                      }
                                                                  }
                                                              });
            }
            return result;
        }

        /// <summary>
        /// Returns null for both a missing and a zero-length cached avatar.
        /// </summary>
        public async Task<byte[]> GetAvatarDataFromCacheAsync(string email)
        {
            var data = _cacheHandler.GetAvatar(email, _isAccount);
            return data != null && data.Length != 0 ? data : null;
        }

        public async Task<byte[]> GetAvatarDataAsync(string email, string name)
        {
            // Here a zero-length cached array is returned as it is; only null starts a download.
            var data = _cacheHandler.GetAvatar(email, _isAccount);
            return data ?? await DownloadAvatarAsync(email, name);
        }

        private async Task<byte[]> DownloadAvatarAsync(string email, string name, DateTimeOffset? lastmodified = null)
        {
            var nextUpdate = _cacheHandler.GetAvatarNextUpdate(email, _isAccount);
            // Before the stored next-update time no request is made, and the next-update time is
            // not rewritten.
            if (nextUpdate.HasValue && nextUpdate.Value > DateTime.Now)
            {
                return null;
            }
            // The default retry gap is one day, and the reply's Cache-Control can replace it:
            // "max-age=3600" gives one hour, while "max-age=3600, public" fails int.TryParse and
            // keeps one day.
            var maxAge = TimeSpan.FromDays(1);
            byte[] data = null;
            var url = "https://avatars.example/pic?width=90&height=90&email=" + System.Net.HttpUtility.UrlEncode(email) +
                      "&version=4&name=" + System.Net.HttpUtility.UrlEncode(name) + "&pref=unread";
            if (!string.IsNullOrEmpty(url))
            {
                // The event turns the callback-based BeginGetResponse into an awaitable task: the
                // task blocks in WaitOne until the response callback or the outer catch sets the
                // event.
                var mre = new ManualResetEvent(false);
                await Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var webRequest = WebRequest.CreateHttp(url);
                        webRequest.UseDefaultCredentials = true;
                        webRequest.Method = "GET";
                        webRequest.Headers["User-Agent"] = _userAgent;
                        if (lastmodified != null)
                        {
                            webRequest.Headers[HttpRequestHeader.IfModifiedSince] = lastmodified.ToString();
                        }
                        webRequest.BeginGetResponse(
                            asyncResult =>
                            {
                                try
                                {
                                    using (
                                        var webResponse =
                                            (HttpWebResponse)webRequest.EndGetResponse(asyncResult)
                                        )
                                    {
                                        // Only a 200 reply stores bytes; any other status leaves
                                        // data null but still reads Cache-Control.
                                        if (webResponse.StatusCode == HttpStatusCode.OK)
                                        {
                                            data = BinaryCacheService.ReadFully(webResponse.GetResponseStream());
                                            if (data != null)
                                            {
                                                _cacheHandler.SaveAvatar(email, data, _isAccount);
                                            }
                                        }
                                        var cc = webResponse.Headers[HttpRequestHeader.CacheControl];
                                        int age;
                                        if (!string.IsNullOrEmpty(cc) && cc.StartsWith("max-age=") &&
                                            int.TryParse(cc.Substring("max-age=".Length), out age))
                                        {
                                            maxAge = TimeSpan.FromSeconds(age);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // On failure maxAge keeps whatever value it already has,
                                    // normally one day.
                                    data = null;
                                }
                                finally
                                {
                                    mre.Set();
                                }
                            },
                            null);
                    }
                    catch (Exception)
                    {
                        // No response callback will run, so nothing is left to wait for.
                        data = null;
                        mre.Set();
                    }
                    mre.WaitOne();
                });
            }
            // Written after every attempt, whether it succeeded or failed, so a failure also holds
            // off further downloads until maxAge has passed.
            _cacheHandler.SaveAvatarNextUpdate(email, DateTime.Now + maxAge, _isAccount);
            return data;
        }

        /// <summary>
        /// Created on first use and shared by all instances.
        /// </summary>
        public static BitmapImage GroupAvatar
        {
            get
            {
                return _groupAvatar ??
                       (_groupAvatar = new BitmapImage { UriSource = new Uri("/Images/avatar_group90x90.png", UriKind.Relative) });
            }
        }

        public static BitmapImage DefaultAvatar
        {
            get { return _defaultAvatar ?? (_defaultAvatar = new BitmapImage { UriSource = DefaultAvatarUri }); }
        }
    }
}
