using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Microsoft.Phone.Tasks;
using Microsoft.Practices.Prism.Commands;
using Telderia.Api;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Telderia.UI.MessageBoxes;
using Telderia.UI.Model;
using Telderia.UI.Services;
using Toolkit;
using Toolkit.Application;
using Toolkit.Services;
using Toolkit.UI;
using Application = System.Windows.Application;

namespace Telderia.UI.ViewModel.Page
{
    /// <summary>
    /// Page model of the mailbox: the accounts, the folders of the current account and the mails of
    /// the selected folder (or of a search), 20 per page. Changes made elsewhere (read, move,
    /// delete) are applied here at once and kept in step with the cache.
    /// </summary>
    public class MainPageViewModel : BaseViewModel
    {
        private const string InboxId = Constants.FOLDER_INBOX;
        private const string DraftsId = Constants.FOLDER_DRAFT;
        private const string SupportAddress = "support@alpha.example";

        private readonly ApiHandlersFabric _handlersFabric;
        private readonly ObjectLocator _objectLocator;
        private readonly PrefetchService _prefetchService;
        private readonly ContactsViewModel _contactsViewModel;
        private readonly IDataLocator _dataLocator;
        private readonly TileService _tileService;

        private readonly MessageBoxService<LoginToFolderMessageBox, LoginMessageBoxResult> _loginMessageBox =
            new MessageBoxService<LoginToFolderMessageBox, LoginMessageBoxResult>();

        private ObservableCollection<AccountInfo> _accounts;
        private AccountInfo _currentAccount;
        private Folder _selectedFolder;
        private MailView _mailView;
        private bool _isSearchEnabled;
        private bool _isSystemTrayVisible;
        private Visibility _isLoadingContent = Visibility.Collapsed;
        private string _searchText;

        /// <summary>
        /// Number of the list request last sent; answers to older ones are dropped.
        /// </summary>
        private int _request;
        /// <summary>
        /// Pages of the list shown so far, and the page being loaded (0 when none).
        /// </summary>
        private int _page;
        private int _loadingPage;
        /// <summary>
        /// Mails a page added from the cache, replaced when the server's page arrives.
        /// </summary>
        private List<Mail> _cachedPage;
        private int _numberOfFound;

        public MainPageViewModel(ApiHandlersFabric handlersFabric, ObjectLocator objectLocator, PrefetchService prefetchService,
                                 ContactsViewModel contactsViewModel, IDataLocator dataLocator, TileService tileService)
        {
            _handlersFabric = handlersFabric;
            _objectLocator = objectLocator;
            _prefetchService = prefetchService;
            _contactsViewModel = contactsViewModel;
            _dataLocator = dataLocator;
            _tileService = tileService;

            Folders = new ObservableCollection<Folder>();
            Mails = new SilentObservableCollection<Mail>();
            _accounts = new ObservableCollection<AccountInfo>(_handlersFabric.AccountService.Accounts);
            _currentAccount = _handlersFabric.AccountService.AccountInfo;

            // The list layout follows the appearance settings, as SaveAppearance sets it later.
            var preference = _handlersFabric.AccountService.GetCommonPreferences() ?? new CommonPreference();
            bool avatars = preference.MailListShowAvatars ?? true;
            bool snippets = preference.MailListShowSnippets ?? true;
            _mailView = avatars ? (snippets ? MailView.FullView : MailView.NoSnippet) : (snippets ? MailView.NoAvatar : MailView.Compact);

            _handlersFabric.AccountService.CurrentAccountChanged += AccountService_CurrentAccountChanged;
            _handlersFabric.CacheHandler.OnMailHeaderChanged += CacheHandler_OnMailHeaderChanged;

            GetMailsCommand = new DelegateCommand<Folder>(GetMails);

            GetMoreLetters = new DelegateCommand(() =>
            {
                // One page at a time, and only while the folder or search has more than is shown.
                if (_loadingPage != 0)
                    return;
                if (IsSearchEnabled)
                {
                    if (Mails.Count < _numberOfFound)
                        RunSearch(_page + 1);
                }
                else if (SelectedFolder != null && Mails.Count < SelectedFolder.NumberMails)
                {
                    LoadMails(SelectedFolder, _page + 1, DataSource.Both);
                }
            });

            Refresh = new NetworkCommand(() => UpdateMailList(null));

            Search = new NetworkCommand(() =>
            {
                if (string.IsNullOrWhiteSpace(SearchText))
                    return;
                IsSearchEnabled = true;
                Mails.Clear();
                _page = 0;
                RunSearch(1);
            });

            // A draft opens in the editor; any other mail opens on the read page with the list it
            // is in, so the reader can page through it.
            OpenMail = new DelegateCommand<Mail>(mail =>
            {
                if (mail == null)
                    return;
                if (mail.FolderId == DraftsId)
                {
                    var draft = _handlersFabric.CacheHandler.GetMailFull(new GetMailParameters { MailId = mail.Id }) ??
                                new Mail { Id = mail.Id, FolderId = mail.FolderId };
                    PageNavigationHelper.ShowWriteMailPage(SendType.Edit, new MailViewModel(draft, _handlersFabric, this, _objectLocator) { MailHeader = mail });
                    return;
                }
                var folder = Folders.FirstOrDefault(f => f.Id == mail.FolderId) ?? SelectedFolder ?? new Folder { Id = mail.FolderId };
                PageNavigationHelper.ShowReadMailPage(Mails.ToList(), mail, folder, _currentAccount.Account);
            });

            // The compose page needs a hand-over object even for an empty new mail.
            WriteMail = new DelegateCommand(() =>
            {
                _objectLocator.Put(new ToSendMailInfoKeeper { Action = SendType.New });
                PageNavigationHelper.ShowWriteMailPage(SendType.New);
            });

            // The rate-me prompt's review button and feedback link.
            CommandReview = new DelegateCommand(() => new MarketplaceReviewTask().Show());
            CommandFeedback = new DelegateCommand(() => new EmailComposeTask { To = SupportAddress }.Show());
        }

        #region Events

        /// <summary>
        /// Raised on the UI thread after each answer to a list or search request has been applied
        /// to Mails.
        /// </summary>
        public event Action<CallbackResults> OnMailListUpdated;

        public void UnsubscribeEvents()
        {
            _handlersFabric.AccountService.CurrentAccountChanged -= AccountService_CurrentAccountChanged;
            _handlersFabric.CacheHandler.OnMailHeaderChanged -= CacheHandler_OnMailHeaderChanged;
        }

        private void AccountService_CurrentAccountChanged()
        {
            // SwitchAccount sets the account before it switches the cache, so the reload waits for
            // the dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var account = _handlersFabric.AccountService.AccountInfo;
                if (account == null || account.Equals(_currentAccount))
                    return;
                _currentAccount = account;
                RaisePropertyChanged("CurrentAccount");
                Reload();
            });
        }

        /// <summary>
        /// A header saved to the cache (a snippet after its body loaded, a read mark) is shown in
        /// the list.
        /// </summary>
        private void CacheHandler_OnMailHeaderChanged(Mail header)
        {
            OnUi(() =>
            {
                var listed = Mails.FirstOrDefault(m => m.Id == header.Id);
                if (listed == null)
                    return;
                if (listed != header)
                {
                    listed.Snippet = header.Snippet;
                    listed.IsBodyInCache = header.IsBodyInCache;
                }
                listed.NotifyPropertyChanged("Snippet");
            });
        }

        #endregion

        #region Loading

        /// <summary>
        /// Called when the page is shown: the account list is refreshed, and the mailbox loaded
        /// when the account changed or nothing is loaded yet.
        /// </summary>
        public void Load()
        {
            Accounts = new ObservableCollection<AccountInfo>(_handlersFabric.AccountService.Accounts);
            var account = _handlersFabric.AccountService.AccountInfo;
            if (account == null)
                return;
            if (!account.Equals(_currentAccount) || (Folders.Count == 0 && _loadingPage == 0))
            {
                _currentAccount = account;
                RaisePropertyChanged("CurrentAccount");
                Reload();
            }
        }

        /// <summary>
        /// Asks the server again for the first page of the given folder (null: the selected one),
        /// or of the search shown.
        /// </summary>
        public void UpdateMailList(Folder folder)
        {
            if (folder == null && IsSearchEnabled)
                RunSearch(1);
            else
                LoadMails(folder ?? SelectedFolder ?? new Folder { Id = InboxId }, 1, DataSource.ServerOnly);
        }

        /// <summary>
        /// Shows again what the cache holds for the folder, when it is the one shown.
        /// </summary>
        public void UpdateMails(string folderId)
        {
            OnUi(() =>
            {
                if (IsSearchEnabled || (SelectedFolder != null && SelectedFolder.Id != folderId))
                    return;
                var folder = SelectedFolder ?? Folders.FirstOrDefault(f => f.Id == folderId) ?? new Folder { Id = folderId };
                SetSelectedFolder(folder);
                var list = new List<Mail>();
                for (int page = 1; page <= Math.Max(_page, 1); page++)
                    list.AddRange(_handlersFabric.CacheHandler.GetMailHeaderList(new GetMailListParameters { Folder = folder, Page = page }));
                _cachedPage = null;
                ApplyPage(list, 1, false);
                RaiseMailListUpdated(CallbackResults.FromCache);
            });
        }

        /// <summary>
        /// Refreshes the folders and their counters of the current account from the server.
        /// </summary>
        public void UpdateFolders()
        {
            var account = _handlersFabric.AccountService.AccountInfo;
            if (account == null)
                return;
            // A copy of the Inbox is asked for, so the answer changes none of the shown folders.
            var parameters = new GetMailListParameters { Folder = new Folder { Id = InboxId }, Tokens = account.Tokens, AccountInfo = account, UpdateFlds = true, Source = DataSource.ServerOnly };
            _dataLocator.GetMailListByFolderId(result =>
            {
                if (!TakeServerData(result, account))
                    return;
                OnUi(() =>
                {
                    if (account.Equals(_currentAccount))
                        SetFolders(result.ResultObject.Folders);
                });
            }, parameters, RequestContext.UiFolders);
        }

        /// <summary>
        /// Refreshes the unread counter of another account, as after a push for it.
        /// </summary>
        public void UpdateFoldersbyAccount(string account)
        {
            var accountInfo = _handlersFabric.AccountService.Accounts.FirstOrDefault(a => a.Account == account);
            if (accountInfo == null)
                return;
            // Neither folders nor mails are stored: the cache is the current account's.
            var parameters = new GetMailListParameters { Folder = new Folder { Id = InboxId }, Tokens = accountInfo.Tokens, AccountInfo = accountInfo, Source = DataSource.ServerOnly };
            _handlersFabric.MailListGetter.GetMailHeaderListAsync(RequestContext.InternalAccountUpdateCounter, parameters, result =>
            {
                if (!TakeServerData(result, accountInfo))
                    return;
                OnUi(() => Accounts = new ObservableCollection<AccountInfo>(_handlersFabric.AccountService.Accounts));
            });
        }

        /// <summary>
        /// The tile counts the unread mail of the accounts that show notifications.
        /// </summary>
        public void UpdateTileCounter()
        {
            var service = _handlersFabric.AccountService;
            int count = service.Accounts.Where(a =>
            {
                var preference = service.GetPreferences(a.Account);
                return preference == null || preference.IsNotificationEnabled;
            }).Sum(a => a.UnreadCounter);
            _tileService.SetCounter(count);
            IsTileCounterUpdated = true;
        }

        /// <summary>
        /// Shows the Inbox of the current account anew, with its folders.
        /// </summary>
        private void Reload()
        {
            Folders.Clear();
            Mails.Clear();
            _page = 0;
            IsSearchEnabled = false;
            SetSelectedFolder(new Folder { Id = InboxId });
            _contactsViewModel.LoadContacts(RequestContext.UiAddressbook);
            LoadMails(_selectedFolder, 1, DataSource.Both);
        }

        private void GetMails(Folder folder)
        {
            if (folder == null)
                return;
            IsSearchEnabled = false;
            SetSelectedFolder(folder);
            Mails.Clear();
            _page = 0;
            LoadMails(folder, 1, DataSource.Both);
        }

        /// <summary>
        /// Loads one page of the folder: from the cache at once (unless ServerOnly), then from the
        /// server. The first page replaces the list, later pages extend it.
        /// </summary>
        private void LoadMails(Folder folder, int page, DataSource source)
        {
            var account = _handlersFabric.AccountService.AccountInfo;
            if (account == null)
                return;
            int request = ++_request;
            _loadingPage = page;
            _cachedPage = null;
            InProgress = true;
            var parameters = new GetMailListParameters
            {
                Folder = folder,
                Page = page,
                Tokens = account.Tokens,
                AccountInfo = account,
                UpdateFlds = page == 1,
                UpdateMsgs = true,
                Source = source
            };
            _dataLocator.GetMailListByFolderId(result =>
            {
                TakeServerData(result, account);
                // A lost session is handled in the callback, as the other view models do: the
                // renewal drops the current account once the callback returns.
                result.CheckNoAuth();
                OnUi(() => OnMailList(result, request, parameters));
            }, parameters, RequestContext.UiMessages);
        }

        private void OnMailList(CallbackResult<MailListCallback> result, int request, GetMailListParameters parameters)
        {
            if (request != _request)
                return;
            bool isFinal = result.Result != CallbackResults.FromCache || parameters.Source == DataSource.CacheOnly;
            if (isFinal)
                EndLoading();

            if (result.Result == CallbackResults.Successful && parameters.Folder.LockedStatus == FolderLockStatus.Locked)
            {
                // The folder asks for its password; what the cache showed of it goes.
                Mails.Clear();
                LoginToFolder(parameters.Folder);
            }
            else if (result.Result == CallbackResults.Successful || result.Result == CallbackResults.FromCache)
            {
                var answer = result.ResultObject;
                if (parameters.UpdateFlds && answer.Folders != null && answer.Folders.Count > 0)
                    SetFolders(answer.Folders);
                var mails = answer.Mails ?? new List<Mail>();
                // Drafts saved offline are on the phone alone, so the server's first page goes
                // with the ones the cache holds.
                if (result.Result == CallbackResults.Successful && parameters.Page == 1)
                    mails = (_handlersFabric.CacheHandler.GetMailHeaderList(parameters.Folder.Id) ?? new List<Mail>()).Where(m => m.Id.Contains("offline")).Concat(mails).ToList();
                ApplyPage(mails, parameters.Page, result.Result == CallbackResults.FromCache);
                _page = parameters.Page;
                if (result.Result == CallbackResults.Successful)
                {
                    // The bodies are fetched ahead once the getter has stored the page, and the
                    // lists of the other folders loaded with it.
                    var done = answer.CacheSaveDoneEvent;
                    var folders = parameters.UpdateFlds && answer.Folders != null ? answer.Folders.Where(f => f.Id != parameters.Folder.Id).ToList() : null;
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        if (done != null)
                            done.WaitOne(5000);
                        _prefetchService.OnFolderLaunched(parameters.Folder.Id, parameters.Page);
                        if (folders != null)
                            _prefetchService.AddToPrefetcher(folders);
                    });
                    if (!IsTileCounterUpdated)
                        UpdateTileCounter();
                }
            }
            RaiseMailListUpdated(result.Result);
        }

        /// <summary>
        /// Keeps what a server answer tells about the account: fresh sign tokens and its unread
        /// count. False when the answer holds no mailbox data.
        /// </summary>
        private bool TakeServerData(CallbackResult<MailListCallback> result, AccountInfo account)
        {
            if (result.Result != CallbackResults.Successful || result.ResultObject.Parameters.Folder.LockedStatus == FolderLockStatus.Locked)
                return false;
            var answer = result.ResultObject;
            if (answer.Tokens != null && account.Tokens != null)
                account.Tokens.SignTokens = answer.Tokens;
            if (account.UnreadCounter != answer.TotalUnread)
            {
                _handlersFabric.AccountService.UpdateAccountUnreadCounter(account.Account, answer.TotalUnread);
                account.UnreadCounter = answer.TotalUnread;
                OnUi(UpdateTileCounter);
            }
            return true;
        }

        private void RunSearch(int page)
        {
            var account = _handlersFabric.AccountService.AccountInfo;
            if (account == null)
                return;
            int request = ++_request;
            _loadingPage = page;
            _cachedPage = null;
            InProgress = true;
            var parameters = new SearchParameters { Tokens = account.Tokens, Folder = SelectedFolder, Query = SearchText, Page = page };
            _handlersFabric.SearchGetter.GetSearchResultAsync(RequestContext.UiSearchresult, parameters, result =>
            {
                result.CheckNoAuth();
                OnUi(() =>
                {
                    if (request != _request)
                        return;
                    EndLoading();
                    if (result.Result == CallbackResults.Successful)
                    {
                        var headers = result.ResultObject.MailHeaders;
                        _numberOfFound = result.ResultObject.NumberOfFound;
                        ApplyPage(headers, page, false);
                        _page = page;
                        var toPrefetch = headers.ToList();
                        ThreadPool.QueueUserWorkItem(state => _prefetchService.OnSearchLaunched(toPrefetch));
                    }
                    RaiseMailListUpdated(result.Result);
                });
            });
        }

        private void EndLoading()
        {
            _loadingPage = 0;
            InProgress = false;
            IsLoadingContent = Visibility.Collapsed;
        }

        private void ApplyPage(List<Mail> list, int page, bool fromCache)
        {
            if (page == 1)
            {
                Mails.Clear();
            }
            else if (_cachedPage != null)
            {
                foreach (var mail in _cachedPage)
                    Mails.Remove(mail);
            }
            foreach (var mail in list)
            {
                var old = Mails.FirstOrDefault(m => m.Id == mail.Id);
                if (old != null)
                    Mails[Mails.IndexOf(old)] = mail;
                else
                    Mails.Add(mail);
            }
            _cachedPage = fromCache ? list : null;
        }

        /// <summary>
        /// A folder seen for the first time is locked when the server says it has a password;
        /// otherwise it keeps what this session knows of it.
        /// </summary>
        private void SetFolders(List<Folder> folders)
        {
            foreach (var folder in folders)
            {
                var known = Folders.FirstOrDefault(f => f.Id == folder.Id);
                folder.LockedStatus = known != null ? known.LockedStatus
                    : (folder.Locked == 1 ? FolderLockStatus.Locked : FolderLockStatus.None);
            }
            Folders.Clear();
            foreach (var folder in folders)
                Folders.Add(folder);
            // The selection stays on the same folder, now the instance in the list.
            if (_selectedFolder != null)
                SetSelectedFolder(Folders.FirstOrDefault(f => f.Id == _selectedFolder.Id) ?? _selectedFolder);
        }

        private void LoginToFolder(Folder folder)
        {
            if (_loginMessageBox.IsShown)
                return;
            // The folders may have been listed anew since the request went out.
            folder = Folders.FirstOrDefault(f => f.Id == folder.Id) ?? folder;
            _objectLocator.Put(folder);
            _loginMessageBox.Show(Application.Current.RootFrame(), result =>
            {
                if (result != null && result.LoggedIn)
                {
                    folder.LockedStatus = FolderLockStatus.Unlocked;
                    _handlersFabric.CacheHandler.UpdateFolderLockStatus(folder);
                    LoadMails(folder, 1, DataSource.ServerOnly);
                }
                else if (Folders.Count > 0)
                {
                    GetMails(Folders[0]);
                }
            });
        }

        private void RaiseMailListUpdated(CallbackResults result)
        {
            var handler = OnMailListUpdated;
            if (handler != null)
                handler(result);
        }

        private void SetSelectedFolder(Folder folder)
        {
            _selectedFolder = folder;
            RaisePropertyChanged("SelectedFolder");
        }

        private static void OnUi(Action action)
        {
            if (Deployment.Current.Dispatcher.CheckAccess())
                action();
            else
                Deployment.Current.Dispatcher.BeginInvoke(action);
        }

        #endregion

        #region Changes made by other pages

        /// <summary>
        /// Marks the header read or unread in the list and counts it in its folder.
        /// </summary>
        public void SetIsRead(Mail header, bool isRead)
        {
            bool wasRead = header.IsRead;
            header.Unread = isRead ? 0 : 1;
            header.NotifyPropertyChanged("IsRead");
            var listed = Mails.FirstOrDefault(m => m.Id == header.Id);
            if (listed != null && listed != header)
            {
                listed.Unread = header.Unread;
                listed.NotifyPropertyChanged("IsRead");
            }
            var folder = Folders.FirstOrDefault(f => f.Id == header.FolderId);
            if (folder != null && wasRead != isRead)
                folder.UnreadCount = Math.Max(0, folder.UnreadCount + (isRead ? -1 : 1));
        }

        /// <summary>
        /// Moves the header to another folder (an empty id: out of every folder) in the list, the
        /// folder counters and the cached lists. Also used to undo a move.
        /// </summary>
        public void MoveToFolder(Mail header, string folderId)
        {
            OnUi(() =>
            {
                if (header.FolderId == folderId)
                    return;
                if (!string.IsNullOrEmpty(header.FolderId))
                    RemoveFromFolder(header, Folders.FirstOrDefault(f => f.Id == header.FolderId) ?? new Folder { Id = header.FolderId });
                if (string.IsNullOrEmpty(folderId))
                {
                    header.FolderId = folderId;
                }
                else
                {
                    var target = Folders.FirstOrDefault(f => f.Id == folderId) ?? new Folder { Id = folderId };
                    _dataLocator.AddMailsToFolder(new List<Mail> { header }, target);
                    Count(target, header, 1);
                }

                var listed = Mails.FirstOrDefault(m => m.Id == header.Id);
                bool shown = IsSearchEnabled ? !string.IsNullOrEmpty(folderId) : SelectedFolder != null && SelectedFolder.Id == folderId;
                if (listed != null && !shown)
                {
                    Mails.Remove(listed);
                }
                else if (listed == null && shown)
                {
                    // Back in its place by date, newest first.
                    int index = 0;
                    while (index < Mails.Count && Mails[index].DateFull >= header.DateFull)
                        index++;
                    Mails.Insert(index, header);
                }
            });
        }

        /// <summary>
        /// Takes the header out of the folder: the list, the counters and the cached list.
        /// </summary>
        public void RemoveMailsFromFolder(Mail header, Folder folder)
        {
            var listed = Mails.FirstOrDefault(m => m.Id == header.Id);
            if (listed != null)
                Mails.Remove(listed);
            RemoveFromFolder(header, folder);
        }

        private void RemoveFromFolder(Mail header, Folder folder)
        {
            _dataLocator.RemoveMailsFromFolder(new List<Mail> { header }, folder);
            Count(folder, header, -1);
        }

        private static void Count(Folder folder, Mail header, int sign)
        {
            folder.NumberMails = Math.Max(0, folder.NumberMails + sign);
            if (!header.IsRead)
                folder.UnreadCount = Math.Max(0, folder.UnreadCount + sign);
        }

        #endregion

        #region Properties

        public ObservableCollection<AccountInfo> Accounts
        {
            get { return _accounts; }
            set
            {
                _accounts = value;
                RaisePropertyChanged("Accounts");
            }
        }

        /// <summary>
        /// The account shown. Choosing another one switches the app to it and shows its Inbox.
        /// </summary>
        public AccountInfo CurrentAccount
        {
            get { return _currentAccount; }
            set
            {
                if (value == null || value.Equals(_currentAccount))
                    return;
                _currentAccount = value;
                RaisePropertyChanged("CurrentAccount");
                if (!value.Equals(_handlersFabric.AccountService.AccountInfo))
                    App.Locator.SwitchAccount(value);
                Reload();
            }
        }

        public ObservableCollection<Folder> Folders { get; private set; }

        /// <summary>
        /// The folder shown. Choosing another one loads its mails.
        /// </summary>
        public Folder SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                if (value != null && (_selectedFolder == null || value.Id != _selectedFolder.Id))
                    GetMails(value);
            }
        }

        public SilentObservableCollection<Mail> Mails { get; private set; }

        public MailView MailView
        {
            get { return _mailView; }
            set
            {
                _mailView = value;
                RaisePropertyChanged("MailView");
            }
        }

        public bool IsSearchEnabled
        {
            get { return _isSearchEnabled; }
            private set
            {
                _isSearchEnabled = value;
                RaisePropertyChanged("IsSearchEnabled");
            }
        }

        /// <summary>
        /// The text searched for; emptying it while a search is shown goes back to the folder.
        /// </summary>
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                _searchText = value;
                RaisePropertyChanged("SearchText");
                if (string.IsNullOrEmpty(value) && IsSearchEnabled)
                    GetMails(SelectedFolder ?? new Folder { Id = InboxId });
            }
        }

        public bool IsSystemTrayVisible
        {
            get { return _isSystemTrayVisible; }
            set
            {
                _isSystemTrayVisible = value;
                RaisePropertyChanged("IsSystemTrayVisible");
            }
        }

        /// <summary>
        /// Shown while the mailbox of a newly chosen account loads.
        /// </summary>
        public Visibility IsLoadingContent
        {
            get { return _isLoadingContent; }
            set
            {
                _isLoadingContent = value;
                RaisePropertyChanged("IsLoadingContent");
            }
        }

        /// <summary>
        /// Set when the list is to be asked for again the next time the page is shown.
        /// </summary>
        public bool RefreshOnLoad { get; set; }

        /// <summary>
        /// False while the tile may show another account's count; the next list answer updates it.
        /// </summary>
        public bool IsTileCounterUpdated { get; set; }

        public ICommand GetMailsCommand { get; set; }
        public ICommand GetMoreLetters { get; set; }
        public ICommand Refresh { get; set; }
        public ICommand Search { get; set; }
        public ICommand OpenMail { get; set; }
        public ICommand WriteMail { get; set; }
        public ICommand CommandReview { get; set; }
        public ICommand CommandFeedback { get; set; }

        #endregion
    }
}
