/*
 * Manages one HTTP notification channel for toast and tile pushes and registers its URI with the
 * server for each account that has notifications enabled. SubscribeToPush finds or creates the
 * channel. The URI reaches SendAccountPushSubcribe either at once for an existing channel or later
 * through PushChannel_ChannelUriUpdated, and a successful server reply stores it in application
 * settings. The channel field is static and shared by all instances, while the URI and retry
 * counter belong to each instance. Incoming toasts are shown in the app; tapping one can switch
 * account and open the mail, and folders are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telderia.Api;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Api.Service;
using Telderia.Model;
using Telderia.UI.View.Pages;
using Telderia.UI.ViewModel.Page;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Notification;
using System.Text.RegularExpressions;
using Telderia.UI.Localization;
using Microsoft.Phone.Shell;
using System.Threading;
using FlurryWP8SDK;

namespace Telderia.UI.Services
{
    public class PushService
    {
        /// <summary>
        /// Settings key under which the channel URI is saved after a successful subscribe, so
        /// UnsubscribeFromPushToast can recover it later.
        /// </summary>
        private const string ChannelUriKey = "PushService.ChannelUri"; 
        private readonly ApiHandlersFabric _apiHandlersFabric;
        private readonly MainPageViewModel _mainPageViewModel;
        private static HttpNotificationChannel _pushChannel;
        private static readonly ApplicationSettings<String> ChannelUriSetting = new ApplicationSettings<string>(ChannelUriKey);
        private Uri _channelUri;
        /// <summary>
        /// Counts reopen attempts after open failures; retries stop once it reaches 3.
        /// </summary>
        private int OpenChannelAttempt = 0;

        public PushService(ApiHandlersFabric apiHandlersFabric, MainPageViewModel mainPageViewModel)
        {
            _apiHandlersFabric = apiHandlersFabric;
            _mainPageViewModel = mainPageViewModel;
        }

        #region Public

        /// <summary>
        /// For a newly created channel _channelUri is usually still null here, so
        /// SendAccountPushSubcribe logs and returns. The server call then happens when
        /// ChannelUriUpdated fires.
        /// </summary>
        public void ProcessToastSubscription()
        {
            SubscribeToPush();
            if (_pushChannel == null) return;
            SendAccountPushSubcribe();

        }

        public void ProcessToastSubscription(bool isAuthenticated)
        {
            ProcessToastSubscription();
        }

        public void SubscribeToPush()
        {
            try
            {
                //Пробуем возобновить работу старого канала
                _pushChannel = HttpNotificationChannel.Find("ToastChannel");

                //Если регистрация завершилась неудачно, канал закроется, создадим его снова
                if (_pushChannel != null)
                    if (_pushChannel.ChannelUri == null) CloseChannel();

                // Also reached after CloseChannel above, which cleared the field, so a channel
                // found without a URI is replaced by a new one.
                if (_pushChannel == null)
                {
                    _pushChannel = new HttpNotificationChannel("ToastChannel");

                    _pushChannel.ChannelUriUpdated += PushChannel_ChannelUriUpdated;
                    _pushChannel.ErrorOccurred += PushChannel_ErrorOccurred;

                    // Register for all the events before attempting to open the channel.
                    _pushChannel.ShellToastNotificationReceived += PushChannel_ShellToastNotificationReceived;
                    _pushChannel.HttpNotificationReceived += PushChannel_HttpRecieved;
                    _pushChannel.Open();
                    _pushChannel.BindToShellToast();
                    _pushChannel.BindToShellTile();
                }
                else
                {
                    // Handlers are removed before being added again, so each stays attached once
                    // for this instance even if SubscribeToPush runs repeatedly on the same
                    // channel.
                    _channelUri = _pushChannel.ChannelUri;
                    _pushChannel.ChannelUriUpdated -= PushChannel_ChannelUriUpdated;
                    _pushChannel.ErrorOccurred -= PushChannel_ErrorOccurred;
                    _pushChannel.ShellToastNotificationReceived -= PushChannel_ShellToastNotificationReceived;
                    _pushChannel.HttpNotificationReceived -= PushChannel_HttpRecieved;
                    _pushChannel.ChannelUriUpdated += PushChannel_ChannelUriUpdated;
                    _pushChannel.ErrorOccurred += PushChannel_ErrorOccurred;
                    _pushChannel.ShellToastNotificationReceived += PushChannel_ShellToastNotificationReceived;
                    _pushChannel.HttpNotificationReceived += PushChannel_HttpRecieved;

                    if (!_pushChannel.IsShellToastBound)
                        _pushChannel.BindToShellToast();

                    if (!_pushChannel.IsShellTileBound)
                        _pushChannel.BindToShellTile();
                }
            }
            catch (Exception exc)
            {
                // Failures are logged to Flurry and not rethrown, leaving _pushChannel as it was
                // at the point of failure.
                FlurryWP8SDK.Api.LogError("PushSubscribe Error", exc);
            }
        }

        /// <summary>
        /// Recovers the channel URI from settings if this instance doesn't know it, then deletes
        /// the saved URI. The channel is re-registered for every account except accountInfo, or
        /// closed if no other account exists. Any exception is swallowed.
        /// </summary>
        public void UnsubscribeFromPushToast(AccountInfo accountInfo)
        {
            try
            {
                if (_pushChannel == null) return;

                if (_channelUri == null)
                {
                    if (ChannelUriSetting.IsExist)
                    {
                        var channelUri = ChannelUriSetting.GetSettings();
                        if (!String.IsNullOrWhiteSpace(channelUri))
                            _channelUri = new Uri(channelUri);    
                    }
                }

                if (ChannelUriSetting.IsExist)
                    ChannelUriSetting.Remove();

                List<AccountInfo> accountsForRemotePost =
                    _apiHandlersFabric.AccountService.Accounts.Where(
                        x => !x.Account.Equals(accountInfo.Account)).ToList();

                // Even with accounts left, SendAccountPushSubcribe closes the channel when none of
                // them has notifications enabled.
                if (accountsForRemotePost.Count() != 0)
                    SendAccountPushSubcribe(accountsForRemotePost);
                else
                    CloseChannel();
            }
            catch (Exception)
            {
            }
        }

        public void UnsubscribeByEmail(String email)
        {
            // Result is ignored; the request is sent with the Internal context.
            _apiHandlersFabric.PushNotificationSubscriber.UnsubscribeByEmail(RequestContext.Internal, email,
                result =>
                {
                });
        }

        #endregion

        #region Private

        /// <summary>
        /// Requires a non-null _pushChannel. Clearing both fields makes the next SubscribeToPush
        /// create a new channel, and makes PushChannel_ChannelUriUpdated skip subscribing.
        /// </summary>
        private void CloseChannel()
        {
            _pushChannel.Close();
            _pushChannel = null;
            _channelUri = null;
        }

        /// <summary>
        /// Defaults to all accounts. Only accounts whose preferences exist and have notifications
        /// enabled are sent; e.g. with three accounts where one has no preferences and one has
        /// notifications off, one PushParameters goes to the server. An empty result closes the
        /// channel.
        /// </summary>
        private void SendAccountPushSubcribe(List<AccountInfo> accountInfos = null)
        {
            if (_channelUri == null || string.IsNullOrEmpty(_channelUri.ToString()))
            {
                FlurryWP8SDK.Api.LogError("PushSubscribe Error: ChannelUri is empty", null);
                return;
            }
            if (accountInfos == null)
                accountInfos = _apiHandlersFabric.AccountService.Accounts;
            var list = new List<PushParameters>();
            foreach (var accountInfo in accountInfos)
            {
                var preference = _apiHandlersFabric.AccountService.GetPreferences(accountInfo.Account);
                if (preference != null)
                    if (preference.IsNotificationEnabled)
                        list.Add(new PushParameters()
                        {
                            AccountInfo = accountInfo,
                            ChannelUri = _channelUri,
                            Preference = preference,
                            DepersonalizedString = Strings.PushNotification_Private,
                            AppVersion = App.AppVersion
                        });
            }
            if (list.Count != 0)
                _apiHandlersFabric.PushNotificationSubscriber.SubscribeToPush(RequestContext.UiMessages,
                                                                              list, PushSubscribeCallback);
            else
                CloseChannel();

        }

        /// <summary>
        /// The URI is saved only on success, so a failed subscribe leaves any previously saved
        /// value untouched.
        /// </summary>
        private void PushSubscribeCallback(CallbackResult<List<PushParameters>> result)
        {
                    if (result.Result == CallbackResults.Successful)
                    {
                        if (_channelUri != null)
                        {
                            ChannelUriSetting.SetSettings(_channelUri.ToString());
                        }
                    }
                    else
                    {
                        FlurryWP8SDK.Api.LogError("PushSubscribe Error", null);
                    }
        }

        private void PushChannel_HttpRecieved(object sender, HttpNotificationEventArgs e)
        {
        }

        /// <summary>
        /// Reads title, text and the parameter string from the toast, falling back to localized
        /// placeholders. It shows an in-app toast whose tap handler routes to the mail. It then
        /// refreshes folders for the current account when the toast targets it, otherwise for the
        /// target account.
        /// </summary>
        private void PushChannel_ShellToastNotificationReceived(Object sender, NotificationEventArgs e)
        {
            const String keytxt1 = "wp:Text1";
            const String keytxt2 = "wp:Text2";
            const String keyparam = "wp:Param";

            var queryParams = new Dictionary<String, String>();

            var txt1 = e.Collection.ContainsKey(keytxt1) ? e.Collection[keytxt1] : Strings.WITHOUT_ADDRESSEE;
            var txt2 = e.Collection.ContainsKey(keytxt2) ? e.Collection[keytxt2] : Strings.WITHOUT_SUBJECT;
            var queryMailInfo = e.Collection.ContainsKey(keyparam) ? e.Collection[keyparam] : String.Empty;

            // Without wp:Param queryParams stays empty, and the account is then null.
            if (e.Collection.ContainsKey(keyparam))
                queryParams = ParseQueryString(queryMailInfo);
            // to stays null when the parameters have no "to" entry.
            string to;
            queryParams.TryGetValue("to", out to);

            EventHandler<System.Windows.Input.GestureEventArgs> OnToastPopupClick = (delegate_sender, delegate_e) =>
            {
                // Switches account only when a known account matches "to" and it isn't already the
                // current one.
                var account = _apiHandlersFabric.AccountService.Accounts.FirstOrDefault(
                    x => x.Account.Equals(to));
                if (account != null && !account.Equals(_apiHandlersFabric.AccountService.AccountInfo))
                    App.Locator.SwitchAccount(account);
                var rootpage = (Application.Current.RootVisual as PhoneApplicationFrame);
                if (rootpage != null)
                {
                    var page = rootpage.Content as PhoneApplicationPage;
                    // If a read-mail page is already showing, it is reloaded in place with the new
                    // header instead of navigating; this needs from, to, subject and id, while
                    // "folder" isn't required.
                    if (page != null &&
                        page.DataContext is ReadMailPageViewModel &&
                        queryParams.ContainsKey("from") &&
                        queryParams.ContainsKey("to") &&
                        queryParams.ContainsKey("subject") &&
                        queryParams.ContainsKey("id"))
                    {
                        var mail = ReadMailPage.CreateMailHeaderFromQueryString(queryParams);
                        ((ReadMailPageViewModel)page.DataContext).NavigatedTo(mail);
                        ((ReadMailPageViewModel)page.DataContext).Load();
                        return;
                    }
                }
                // Navigating to a new read-mail page also needs "folder"; without all five keys
                // the tap only switches account.
                if (queryParams.ContainsKey("from") &&
                    queryParams.ContainsKey("to") &&
                    queryParams.ContainsKey("subject") &&
                    queryParams.ContainsKey("folder") &&
                    queryParams.ContainsKey("id"))
                    PageNavigationHelper.ShowReadMailPage(queryParams["from"], queryParams["to"],
                                                          queryParams["subject"], queryParams["folder"],
                                                          queryParams["id"]);
            };
            App.ShowToast(txt1, txt2, OnToastPopupClick, true);

            if (_apiHandlersFabric.AccountService.AccountInfo != null &&
                _apiHandlersFabric.AccountService.AccountInfo.Account.Equals(to))
                _mainPageViewModel.UpdateFolders();
            else
                _mainPageViewModel.UpdateFoldersbyAccount(to);
        }

        /// <summary>
        /// Only pairs that follow '?' or '&amp;' count, and a repeated name keeps its last value;
        /// e.g. "?id=5&amp;to=a&amp;id=7" gives id=7, to=a. Values are unescaped, as the page's query is.
        /// </summary>
        static Dictionary<string, string> ParseQueryString(string query)
        {
            // Value must have at least one character, so an empty pair such as "?a=&b=1" is
            // skipped and only b=1 is kept. A value stops at the next '=' too, so "?x=a=b" gives
            // x=a.
            var collection = new Regex(@"[\?&](?<name>[^&=]+)=(?<value>[^&=]+)").Matches(query);
            var parameters = new Dictionary<string, string>();

            for (var index = 0; index < collection.Count; index += 1)
            {
                var match = collection[index];
                parameters[match.Groups["name"].Value] = Uri.UnescapeDataString(match.Groups["value"].Value);
            }

            return parameters;
        }

        /// <summary>
        /// Only ChannelOpenFailed is handled; other channel errors are ignored.
        /// </summary>
        private void PushChannel_ErrorOccurred(object sender, NotificationChannelErrorEventArgs e)
        {
            if (e.ErrorType == ChannelErrorType.ChannelOpenFailed)
            {
                
                // Handlers are detached before closing so the closed channel no longer calls back
                // into this instance.
                _pushChannel.ChannelUriUpdated -= PushChannel_ChannelUriUpdated;
                _pushChannel.ErrorOccurred -= PushChannel_ErrorOccurred;
                _pushChannel.ShellToastNotificationReceived -= PushChannel_ShellToastNotificationReceived;
                _pushChannel.HttpNotificationReceived -= PushChannel_HttpRecieved;
                _pushChannel.Close();
                // Up to three retries, each run on a pool thread after a 10-second wait. The
                // counter goes 0→1→2→3, and after that no more retries are scheduled.
                if (OpenChannelAttempt < 3)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(
                        (x) =>
                            {
                                Thread.Sleep(10000);
                                OpenChannelAttempt++;
                                SubscribeToPush();
                            });
                }
                    
            }
        }

        /// <summary>
        /// Records the URI even if the channel was closed meanwhile. Registration with the server
        /// happens only while a channel is held.
        /// </summary>
        private void PushChannel_ChannelUriUpdated(object sender, NotificationChannelUriEventArgs e)
        {
            _channelUri = e.ChannelUri;
            if (_pushChannel == null) return;
            SendAccountPushSubcribe();
        }

        #endregion
    }
}
