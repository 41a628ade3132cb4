/*
 * Backs the mail reading page: it holds the pageable list Mails, the shown SelectedItem, and
 * commands to reply, move, delete, mark spam or not spam, and step back or forward. GetParameters
 * fills the list from a keeper in the ObjectLocator; NavigatedTo fills it with one mail. Each
 * SelectedItem assignment queues GetFullMail, which fetches the mail, handles secure folders with
 * a login box, applies pending flag changes, syncs with MainPageViewModel and marks the mail read.
 * UI state is set through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Practices.Prism.Commands;
using Telderia.Api;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.Model;
using Telderia.UI.MessageBoxes;
using Telderia.UI.Services;
using Telderia.UI.View.Controls;
using Toolkit.Application;
using Toolkit.Extensions;
using Toolkit.Services;
using Toolkit.UI;
using Application = System.Windows.Application;

namespace Telderia.UI.ViewModel.Page
{
    public class ReadMailPageViewModel : BaseViewModel
    {
        private readonly PrefetchService _prefetchService;

        private readonly MainPageViewModel _mainPageViewModel;

        private readonly ObjectLocator _locator;

        private readonly ApiHandlersFabric _handlersFabric;

        private AccountInfo _accountInfo;

        /// <summary>
        /// Taken from the locator by GetParameters, which then removes it from the locator.
        /// </summary>
        private ToReadMailHeaderInfoKeeper _readTransferedInfo;


        /// <summary>
        /// One box instance serves every fetch, so its IsShown flag keeps a second secure-mail
        /// response from opening another login box.
        /// </summary>
        private readonly MessageBoxService<LoginToFolderMessageBox, LoginMessageBoxResult> _loginMessageBoxController;

        /// <summary>
        /// While true, Move, Delete and Spam turn on the progress overlay and pass false as their
        /// last argument. The SelectedItem setter resets it when the selection moves to a mail with
        /// another id.
        /// </summary>
        public bool IsFromPush
        {
            get; set;
        }

        /// <summary>
        /// Wires every command once. The commands all act on SelectedItem, so GetParameters or
        /// NavigatedTo must have set a selection before any of them runs.
        /// </summary>
        public ReadMailPageViewModel(ObjectLocator locator, ApiHandlersFabric handlersFabric, PrefetchService prefetchService, MainPageViewModel mainPageViewModel)
        {
            _prefetchService = prefetchService;
            _mainPageViewModel = mainPageViewModel;
            _locator = locator;
            _handlersFabric = handlersFabric;

            _loginMessageBoxController = new MessageBoxService<LoginToFolderMessageBox, LoginMessageBoxResult>();

            Reply = new DelegateCommand(() =>
                                            {
                                                // Reply-all is offered when the header or the full
                                                // mail has a CC, or when the To field parses to more
                                                // than one address. The flag goes to the reply box,
                                                // and ReplyMessageBoxCallback acts on the choice.
                                                bool isAll = !string.IsNullOrEmpty(SelectedItem.MailHeader.CC) ||
                                                           !string.IsNullOrEmpty(SelectedItem.Mail.CC) || SelectedItem.Mail.To.ParseEmailList().Count > 1;

                                                var replyBox = new MessageBoxService<ReplyMessageBox, ReplyMessageBoxResult>();
                                                replyBox.Show(Application.Current.RootFrame(), ReplyMessageBoxCallback, isAll);
                                            });

            // Progress text is set later on the dispatcher, while MoveMail is called at once on
            // the command's own thread. The second callback clears InProgress, and MoveCallback
            // clears it too before navigating back.
            Move = new NetworkCommand(() =>
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            InProgress = IsFromPush;
                            ProgressText = Strings.ReadMail_SyncText_Move;
                        });
                    SelectedItem.MoveMail(MoveCallback, () => Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            InProgress = false;
                        }), !IsFromPush);
                });

            // The whole command runs on the dispatcher, unlike Move and Spam, because it shows a
            // modal MessageBox, which needs the UI thread.
            Delete = new NetworkCommand(() => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                InProgress = IsFromPush;
                ProgressText = Strings.ReadMail_SyncText_Delete;
                // Folder FOLDER_BIN gets a different confirmation text from every other folder.
                // Progress state is set before the question and cleared if the user cancels.
                if (MessageBox.Show(SelectedItem.Mail.FolderId.Equals(Constants.FOLDER_BIN) ? Strings.DeleteMailQuestion : Strings.DeleteBinMailQuestion, string.Empty, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    SelectedItem.DeleteMail(MoveCallback, !IsFromPush);
                }
                else InProgress = false;
            }));

            // Spam passes no separate completion action; InProgress is cleared only by
            // MoveCallback.
            Spam = new NetworkCommand(() =>
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            InProgress = IsFromPush;
                            ProgressText = Strings.ReadMail_SyncText_Spam;
                        });
                    SelectedItem.MarkASpamMail(MoveCallback, !IsFromPush);
                });

            // Unlike the other three actions, NotSpam sets no progress state and always passes
            // true, whatever IsFromPush is.
            NotSpam = new NetworkCommand(() =>
            {
                SelectedItem.MarkAsNotSpamMail(MoveCallback, true);
            });

            NavigateToContact = new DelegateCommand<string>(email => PageNavigationHelper.ShowProfilePage(email));
            
            // Subscribes to a static event, so the event clears loading for whichever mail is
            // shown when it fires.
            ReadMailProxyControl.OnBodyLoaded += OnBodyLoaded;

            Prev = new DelegateCommand(() =>
                                           {
                                               // index is changed before the bounds check, so a
                                               // press at the start leaves it at -1. It starts
                                               // from the shown position.
                                               index = Mails.IndexOf(SelectedItem);
                                               index--;
                                               if (index < 0)
                                               {
                                                   return;
                                               }
                                               SelectedItem = Mails[index];
                                           });
            // Next mirrors Prev: at the end of the list, index becomes Mails.Count and the
            // selection stays.
            Next = new DelegateCommand(() =>
                                           {
                                               index = Mails.IndexOf(SelectedItem);
                                               index++;
                                               if (index >= Mails.Count)
                                               {
                                                   return;
                                               }
                                               SelectedItem = Mails[index];
                                           });
        }

        /// <summary>
        /// Also invoked directly by GetFullMail for large HTML bodies.
        /// </summary>
        private void OnBodyLoaded()
        {
            IsLoading = false;
        }

        /// <summary>
        /// Builds one MailViewModel per transferred header, each holding a Mail with only Id and
        /// FolderId until GetFullMail fills it. It then selects the mail whose id matches
        /// SelectedMailId. If none matches, SelectedItem becomes null and nothing is fetched.
        /// </summary>
        public void GetParameters()
        {
            _readTransferedInfo = _locator.Get<ToReadMailHeaderInfoKeeper>();
            if (_readTransferedInfo != null)
            {
                Folder = _readTransferedInfo.SelectedFolder.Name;
                // The folder's count, not Mails.Count, later decides when Next is dimmed.
                _numberMails = _readTransferedInfo.SelectedFolder.NumberMails;
                RaisePropertyChanged("Folder");
                // Mails must be assigned before SelectedItem, because the setter reads
                // Mails.Count, Mails.Last() and Mails.IndexOf.
                Mails = _readTransferedInfo.Mails.Select(x => new MailViewModel(new Mail { Id = x.Id, FolderId = x.FolderId }, _handlersFabric, _mainPageViewModel, _locator) {MailHeader = x}).ToList();
                SelectedItem = Mails.FirstOrDefault(x => x.Mail.Id == _readTransferedInfo.SelectedMailId);
                _locator.Remove<ToReadMailHeaderInfoKeeper>();
            }
        }

        #region Commands

        /// <summary>
        /// Opens a single mail. Prev and Next have nowhere to go, and Folder stays null, until
        /// GetFullMail finds the folder and possibly widens Mails from MainPageViewModel. With one
        /// item, the setter does not ask for more letters.
        /// </summary>
        public void NavigatedTo(Mail mail)
        {
            Mails = new List<MailViewModel>
                        {
                            new MailViewModel(new Mail {Id = mail.Id, FolderId = mail.FolderId}, _handlersFabric, _mainPageViewModel, _locator) {MailHeader = mail}
                        };
            Folder = null;
            RaisePropertyChanged("Folder");
            SelectedItem = Mails.First();
        }

        /// <summary>
        /// Reads the current selection. Nothing in this class calls it, and the SelectedItem setter
        /// does not refresh these flags.
        /// </summary>
        public void Load()
        {
            // With no header or folder id, Spam stays visible. Otherwise it is hidden in folders
            // FOLDER_SPAM, FOLDER_SEND and FOLDER_DRAFT.
            IsSpamVisible = _selectedItem == null || _selectedItem.MailHeader == null || _selectedItem.MailHeader.FolderId == null || !_selectedItem.MailHeader.FolderId.Equals(Constants.FOLDER_SPAM)
                            && !_selectedItem.MailHeader.FolderId.Equals(Constants.FOLDER_SEND) && !_selectedItem.MailHeader.FolderId.Equals(Constants.FOLDER_DRAFT);
            // && binds tighter than ||, so NotSpam shows only where Spam is hidden and the folder
            // is neither FOLDER_SEND nor FOLDER_DRAFT. Among those values that leaves FOLDER_SPAM.
            IsNotSpamVisible = (_selectedItem == null || _selectedItem.MailHeader == null || _selectedItem.MailHeader.FolderId == null
                                || !_selectedItem.MailHeader.FolderId.Equals(Constants.FOLDER_SEND) && !_selectedItem.MailHeader.FolderId.Equals(Constants.FOLDER_DRAFT)) && !IsSpamVisible;
        }

        /// <summary>
        /// Shared completion for move, delete and spam. It clears progress on the dispatcher and
        /// calls GoBack, passing an action that shows the main list page with NavigateAndClear.
        /// </summary>
        private void MoveCallback()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    InProgress = false;
                    PageNavigationHelper.GoBack(
                        () => PageNavigationHelper.ShowMainListPage(true, PageNavigationHelper.NavigateMethod.NavigateAndClear, false));
                });
        }

        /// <summary>
        /// A null result, or a body that is still loading, opens nothing. Otherwise the write page
        /// gets the chosen reply mode and the current item.
        /// </summary>
        private void ReplyMessageBoxCallback(ReplyMessageBoxResult reply)
        {
            if (reply != null && !IsLoading)
            {
                PageNavigationHelper.ShowWriteMailPage(reply.Result, _selectedItem, PageNavigationHelper.NavigateMethod.Navigate);
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Name of the shown mail's folder. Its setter raises nothing, so every writer raises
        /// "Folder" itself.
        /// </summary>
        public string Folder { get; set; }

        private MailViewModel _selectedItem;

        public MailViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                isequal = _selectedItem != null && value != null && _selectedItem.Mail.Id == value.Mail.Id;
                IsBodyUnLoaded = false;
                // The nested ifs reset IsFromPush only when both the old and the new item exist
                // and their ids differ; the first selection, with no old item, keeps it.
                if (_selectedItem != null) if (value != null) if (_selectedItem.Mail.Id != value.Mail.Id) IsFromPush = false;

                // Selecting the last of two or more mails asks the main page for more. GetFullMail
                // or the list-update handler can later widen Mails from them.
                if (Mails.Count > 1 && value == Mails.Last())
                    _mainPageViewModel.GetMoreLetters.Execute(null);

                _selectedItem = value;
                UpdatePrevNextEnable(_selectedItem);
                RaisePropertyChanged();
                // Every assignment queues a full fetch on the thread pool, even for the same mail
                // again. The worker receives value, not the field.
                if (value != null) ThreadPool.QueueUserWorkItem(x => GetFullMail(value));
            }
        }

        /// <summary>
        /// Position used by Prev and Next, recomputed from SelectedItem on each press.
        /// </summary>
        private int index;

        private int _numberMails;

        /// <summary>
        /// Produces opacities, 0.2 to dim and 1 to show. Prev is dimmed at position 0 and Next at
        /// _numberMails - 1: with a 20-mail folder only position 19 dims Next. An item not in Mails
        /// gives -1, which leaves both at 1 unless _numberMails is 0.
        /// </summary>
        private void UpdatePrevNextEnable(MailViewModel mailViewModel)
        {
            int i = Mails.IndexOf(mailViewModel);
            IsPrevEnable = i == 0 ? 0.2 : 1;
            IsNextEnable = i == _numberMails - 1 ? 0.2 : 1;
        }

        /// <summary>
        /// Runs on a thread-pool worker or, after a login, on the dispatcher. It sets IsLoading,
        /// takes the current account for its tokens and requests the mail with the UiMessage
        /// context. The callback then handles success or cache, missing authentication, a server
        /// error and large bodies in turn.
        /// </summary>
        private void GetFullMail(MailViewModel value)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => IsLoading = true);
            _accountInfo = _handlersFabric.AccountService.AccountInfo;
            // The item asked for, because _selectedItem may change before this worker or the
            // async callback runs.
            var selitem = value;
            _handlersFabric.MailGetter.GetMailAsync(RequestContext.UiMessage, new GetMailParameters { MailId = value.Mail.Id,Tokens = _accountInfo.Tokens}, new CacheParameters(), x =>
                {
                    try
                    {
                        if (x.Result == CallbackResults.Successful || x.Result == CallbackResults.FromCache)
                        {
                            if (x.Result == CallbackResults.Successful)
                            {
                                // Only a fresh server response can carry new sign tokens. The
                                // account info is written back to the service on every fresh
                                // success; cached results skip this step.
                                if (x.ResultObject.Tokens != null)
                                {
                                    _accountInfo.Tokens.SignTokens = x.ResultObject.Tokens;
                                }
                                _handlersFabric.AccountService.AccountInfo = _accountInfo;
                            }
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                                            {
                                                                                try
                                                                                {
                                                                                    // For a secure mail, the mail's folder id is put in
                                                                                    // the locator and a login box is shown. Nothing else
                                                                                    // in this dispatcher block runs for that response.
                                                                                    if (x.ResultObject.Mail.IsSecure == 1)
                                                                                    {
                                                                                        if (_loginMessageBoxController.IsShown)
                                                                                        {
                                                                                            return;
                                                                                        }

                                                                                        _locator.Put(new Folder{ Id = x.ResultObject.Mail.FolderId});
                                                                                        _loginMessageBoxController.Show(Application.Current.RootFrame(),
                                                                                                                        result =>
                                                                                                                            {
                                                                                                                                // After a login, the selected mail's folder is
                                                                                                                                // marked unlocked and the fetch repeats for the same
                                                                                                                                // item. Without a login, the main page loads its
                                                                                                                                // first folder, if it has one, and the main list is
                                                                                                                                // shown.
                                                                                                                                if (result.LoggedIn)
                                                                                                                                    {
                                                                                                                                        var unlockedFolder = _mainPageViewModel.Folders.FirstOrDefault(f => f.Id == SelectedItem.Mail.FolderId);
                                                                                                                                        if (unlockedFolder != null)
                                                                                                                                        {
                                                                                                                                            unlockedFolder.LockedStatus = FolderLockStatus.Unlocked;
                                                                                                                                        }
                                                                                                                                        GetFullMail(value);
                                                                                                                                    }
                                                                                                                                else
                                                                                                                                    {
                                                                                                                                        if (_mainPageViewModel.Folders != null && _mainPageViewModel.Folders.Count != 0)
                                                                                                                                        {
                                                                                                                                            _mainPageViewModel.GetMailsCommand.Execute(_mainPageViewModel.Folders[0]);
                                                                                                                                        }
                                                                                                                                        
                                                                                                                                        PageNavigationHelper.ShowMainListPage(true, PageNavigationHelper.NavigateMethod.BackOrNavigate, false);
                                                                                                                                        
                                                                                                                                    } 
                                                                                                                            });
                                                                                        return;
                                                                                    }
                                                                                    // Flag changes queued while the mail loaded override
                                                                                    // the fetched value in order, so the last one wins.
                                                                                    // The queue is cleared before the fetched mail is
                                                                                    // merged into the item.
                                                                                    foreach (var o in selitem.PendingOperations)
                                                                                    {
                                                                                        switch (o)
                                                                                        {
                                                                                            case MailViewModel.PendingOperation.SetFlag:
                                                                                                x.ResultObject.Mail.Flagged = 1;
                                                                                                break;
                                                                                            case MailViewModel.PendingOperation.UnsetFlag:
                                                                                                x.ResultObject.Mail.Flagged = 0;
                                                                                                break;
                                                                                        }
                                                                                    }
                                                                                    selitem.PendingOperations.Clear();
                                                                                    selitem.UpdateMail(x.ResultObject.Mail, x.ResultObject.MailHeader);

                                                                                    // If the mail's folder is known, the main page loads
                                                                                    // it, unless it is already selected or a search is
                                                                                    // active. The folder's name and count then update
                                                                                    // Folder and the Next bound.
                                                                                    Folder folder = _mainPageViewModel.Folders.FirstOrDefault(f => f.Id == selitem.MailHeader.FolderId);
                                                                                    if (folder != null)
                                                                                    {
                                                                                        if(_mainPageViewModel.SelectedFolder != folder && !_mainPageViewModel.IsSearchEnabled)
                                                                                        { 
                                                                                            _mainPageViewModel.GetMailsCommand.Execute(folder);
                                                                                        }
                                                                                        Folder = folder.Name;
                                                                                        _numberMails = folder.NumberMails;
                                                                                        RaisePropertyChanged("Folder");

                                                                                        // When the main page holds more mails than this
                                                                                        // page, Mails is rebuilt from its headers and the
                                                                                        // fetched mail is reselected. That assignment goes
                                                                                        // through the setter and so queues another
                                                                                        // GetFullMail.
                                                                                        if (_mainPageViewModel.Mails.Count > Mails.Count)
                                                                                        {
                                                                                            Mails = _mainPageViewModel.Mails.Select(header => new MailViewModel(new Mail { Id = header.Id, FolderId = header.FolderId }, _handlersFabric, _mainPageViewModel, _locator) { MailHeader = header }).ToList();
                                                                                            MailViewModel item = Mails.FirstOrDefault(y => y.Mail.Id == x.ResultObject.Mail.Id);
                                                                                            if (item != null)
                                                                                            {
                                                                                                SelectedItem = item;
                                                                                            }
                                                                                               
                                                                                        }
                                                                                    }
                                                                                    // selitem, not SelectedItem, is marked read, so the
                                                                                    // fetched mail is marked even if the user has moved
                                                                                    // on.
                                                                                    if (!selitem.IsRead)
                                                                                    {
                                                                                        selitem.MarkAsRead.Execute(null);
                                                                                    }
                                                                                }
                                                                                catch (Exception)
                                                                                {
                                                                                    throw;
                                                                                }
                                                                            });

                            // With no folders on the main page, this seeds its state: it copies
                            // the folder id, fills or merges the account list, and either sets the
                            // current account or refreshes that folder's mails.
                            if (_mainPageViewModel.Folders.Count == 0)
                            {
                                selitem.Mail.FolderId = x.ResultObject.Mail.FolderId;
                                if(_mainPageViewModel.Accounts == null)
                                {
                                    _mainPageViewModel.Accounts = new ObservableCollection<AccountInfo>(_handlersFabric.AccountService.Accounts); 
                                }
                                else
                                {
                                    foreach (AccountInfo c in _handlersFabric.AccountService.Accounts)
                                    {
                                        // Missing accounts are inserted at the service's index,
                                        // which keeps the service's order; Contains uses
                                        // AccountInfo's equality.
                                        if (!_mainPageViewModel.Accounts.Contains(c))
                                        {
                                            _mainPageViewModel.Accounts.Insert(_handlersFabric.AccountService.Accounts.IndexOf(c),c);
                                        }
                                    }
                                }
                                if (_mainPageViewModel.CurrentAccount == null)
                                {
                                    _mainPageViewModel.CurrentAccount = _handlersFabric.AccountService.AccountInfo;
                                }
                                else
                                {
                                    _mainPageViewModel.UpdateMails(x.ResultObject.Mail.FolderId);
                                }
                                 
                            }
                            // SelectedItem is read when the worker runs, so it can differ from
                            // selitem.
                            ThreadPool.QueueUserWorkItem(state => _prefetchService.OnMailOpened(SelectedItem.MailHeader));
                        }
                        
                        // Reached for every result, cached ones included. When CheckNoAuth returns
                        // true, the remaining checks are skipped.
                        if (AuthChecker.CheckNoAuth(x))
                        {
                            return;
                        }

                        if (x.Result == CallbackResults.ServerError)
                        {
                            // The next SelectedItem assignment clears this flag again.
                            Deployment.Current.Dispatcher.BeginInvoke(() => IsBodyUnLoaded = true);
                        }
                        // Large HTML bodies end the loading state here instead of waiting for the
                        // body-loaded event. A failed read, e.g. of a mail deleted meanwhile, has no mail.
                        if (x.ResultObject != null && x.ResultObject.Mail.IsBigHTMLBody)
                        {
                            Deployment.Current.Dispatcher.BeginInvoke(OnBodyLoaded);
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                   });
        }

        /// <summary>
        /// Calls must be paired with UnsignFromMailListUpdate. Each sign adds one more handler, so
        /// two signs make the handler run twice per update.
        /// </summary>
        public void SignToMailListUpdate()
        {
            _mainPageViewModel.OnMailListUpdated += MailListViewModel_OnMailListUpdated;
        }

        public void UnsignFromMailListUpdate()
        {
            _mainPageViewModel.OnMailListUpdated -= MailListViewModel_OnMailListUpdated;
        }

        /// <summary>
        /// Acts only on a successful reload. If the shown mail's folder is the main page's selected
        /// folder, Mails is rebuilt and the current MailViewModel is reused for the shown id, so
        /// its loaded body is kept. The selection is then set through the field, so no fetch is
        /// queued and IsFromPush is kept.
        /// </summary>
        private void MailListViewModel_OnMailListUpdated(CallbackResults res)
        {
            if (res == CallbackResults.Successful)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                        string id = SelectedItem.Mail.Id;
                        if (_mainPageViewModel.SelectedFolder != null && _mainPageViewModel.SelectedFolder.Id.Equals(SelectedItem.Mail.FolderId))
                        {
                            Mails = _mainPageViewModel.Mails.Select(x => x.Id == id ? SelectedItem : new MailViewModel(new Mail { Id = x.Id, FolderId = x.FolderId }, _handlersFabric, _mainPageViewModel, _locator) { MailHeader = x }).ToList();
                        }
                        MailViewModel item = Mails.FirstOrDefault(x => x.Mail.Id == id);
                        // The header is looked up even when Mails was not rebuilt, so the shown
                        // item can still get the main page's newer header.
                        Mail header = _mainPageViewModel.Mails.FirstOrDefault(x => x.Id.Equals(id));
                        if (item != null)
                        {
                            _selectedItem = item;
                            UpdatePrevNextEnable(_selectedItem);
                            RaisePropertyChanged("SelectedItem");
                            if (header != null)
                            {
                                _selectedItem.UpdateHeader(header);
                            }
                        }

                }
                    );
            }
        }
        /// <summary>
        /// Only ever replaced as a whole; each assignment through Mails raises its change event.
        /// </summary>
        List<MailViewModel> _Mails;

        public List<MailViewModel> Mails
        {
            get { return _Mails; }
            set { _Mails = value; RaisePropertyChanged("Mails"); }
        }

        public ICommand Reply
        {
            get; set;
        }
        
        #region InProgress

        /// <summary>
        /// True from the start of GetFullMail until the body-loaded event or a large-HTML result.
        /// While true, the reply callback opens nothing.
        /// </summary>
        private bool _isLoading;

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                RaisePropertyChanged();
            }
        }

        #endregion
        private string _progressText;

        public string ProgressText
        {
            get
            {
                return _progressText;
            }
            set
            {
                _progressText = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Set only by Load, together with IsNotSpamVisible.
        /// </summary>
        private bool _isSpamVisible;

        public bool IsSpamVisible
        {
            get
            {
                return _isSpamVisible;
            }
            set
            {
                _isSpamVisible = value;
                RaisePropertyChanged();
            }
        }

        private bool _isNotSpamVisible;

        public bool IsNotSpamVisible
        {
            get
            {
                return _isNotSpamVisible;
            }
            set
            {
                _isNotSpamVisible = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Set by a server error in GetFullMail and cleared by each new selection.
        /// </summary>
        private bool _isBodyUnLoaded;

        public bool IsBodyUnLoaded
        {
            get
            {
                return _isBodyUnLoaded;
            }
            set
            {
                _isBodyUnLoaded = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Holds an opacity, 0.2 or 1, set by UpdatePrevNextEnable; IsNextEnable works the same
        /// way.
        /// </summary>
        private double _isPrevEnable;

        public double IsPrevEnable
        {
            get
            {
                return _isPrevEnable;
            }
            set
            {
                _isPrevEnable = value; 
                RaisePropertyChanged();
            }
        }

        private double _isNextEnable;

        public double IsNextEnable
        {
            get
            {
                return _isNextEnable;
            }
            set
            {
                _isNextEnable = value; 
                RaisePropertyChanged();
            }
        }

        #endregion
        public ICommand Delete { get; set; }

        public ICommand Move { get; set; }

        public ICommand Spam { get; set; }

        public ICommand NavigateToContact { get; set; }

        public ICommand NotSpam { get; set; }
        public ICommand TextLoadedCommand { get; set; }

        private bool isequal;

        public ICommand Prev { get; set; }

        public ICommand Next { get; set; }
    }
}
