/*
 * Backs the mail compose page: it fills the form when the page is shown, tracks what the user
 * changes, and either sends the mail or saves it as a draft through MailSender. NavigatedTo picks
 * the source of the form data. That is a ToSendMailInfoKeeper taken from the object locator, or a
 * locally stored draft when one exists, and either way it sets Info, which Send, RemoveAttach and
 * IsMailAttached later read. Property setters and attachment commands raise _isViewModelChanged,
 * which decides whether closing goes straight back or offers the draft choice. _needToSave decides
 * whether StoreDraft keeps a local copy. Send and draft callbacks can arrive off the UI thread, so
 * UI state changes and navigation are queued on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Telderia.Api;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Api.Senders;
using Telderia.Api.Service;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.MessageBoxes;
using Telderia.UI.Model;
using Telderia.UI.Services;
using Microsoft.Phone.Tasks;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using Newtonsoft.Json;
using Toolkit;
using Toolkit.Application;
using Toolkit.Extensions;
using Toolkit.Linq;
using Toolkit.Services;
using Toolkit.UI;
using Toolkit.UI.Triggers;

namespace Telderia.UI.ViewModel.Page
{
    /// <summary>
    /// Keeps two sets of attachment state. Attachments is what will be sent. CopyAttachments is the
    /// original mail's list for a forward or edit, and removals from it are reported to the server
    /// by index.
    /// </summary>
    public class WriteMailPageViewModel : BaseViewModel
    {
        private readonly ObjectLocator _objectLocator;
        private readonly ApiHandlersFabric _handlersFabric;
        private readonly ContactsViewModel _contactsViewModel;
        /// <summary>
        /// Set by CheckChanges, the IsWithPriority setter and the attachment add and remove paths.
        /// It is reset only at the end of a fresh fill in NavigatedTo. When it is false and
        /// contacts are not open, ClosePageAction navigates back without asking about a draft.
        /// </summary>
        bool _isViewModelChanged;
        /// <summary>
        /// True after a fresh fill, after RestoreDraft and after adding a photo. False after a
        /// successful send, a saved draft or the Delete choice. StoreDraft writes a local draft
        /// only while this is true and otherwise clears the stored one.
        /// </summary>
        private bool _needToSave;

        /// <summary>
        /// Above this count Send asks the user to confirm, and on OK only the first 50 are sent.
        /// For example, 53 attachments go out as the first 50.
        /// </summary>
        private const int MaxAttachmentsCount = 50;
        private const string ReToken = "__LET_BODY_QUOTE_PLAIN__";
        private const string FwToken = "__LET_BODY_PLAIN__";

        public WriteMailPageViewModel(ObjectLocator objectLocator, ApiHandlersFabric handlersFabric,ContactsViewModel contactsViewModel)
        {
            _objectLocator = objectLocator;
            _handlersFabric = handlersFabric;
            _contactsViewModel = contactsViewModel;
            // Starts empty. Forward, RestoreLocalAttaches and RestoreDraft later replace this with
            // a new collection rather than filling it.
            Attachments = new ObservableCollection<Attach>();
            // The contact list can finish loading after the page is built, so the handler re-reads
            // ContactsByPriority when loading completes.
            _contactsViewModel.ContactsLoaded += ContactsViewModelContactsLoaded;
            EmailItems = _contactsViewModel.ContactsByPriority;
            ContactsOpen = false;
            // IsShowCopy is a plain auto-property with no notification, so the command raises the
            // change itself.
            ShowCopy = new DelegateCommand(
                () =>
                    {
                        IsShowCopy = true;
                        RaisePropertyChanged("IsShowCopy");
                    });
            // Opens the photo chooser with the camera option. AttachSelected_Callback receives the
            // result.
            GetAttach = new DelegateCommand(
                () =>
                    {
                        try
                        {
                            var photoChooserTask = new PhotoChooserTask { ShowCamera = true };
                            photoChooserTask.Completed += AttachSelected_Callback;
                            photoChooserTask.Show();
                        }
                        catch (Exception)
                        {

                        }
                    });
            // Hides the keyboard first, then runs the same close logic as the hardware back key.
            Close = new DelegateCommand(
                () =>
                    {
                        IsHideSIP = true;
                        ClosePageAction();
                    });

            // For a forward or an edit, removing an attachment that came from the original mail
            // records its position in CopyAttachments. Removal never changes CopyAttachments, so
            // each index stays the original position. For example, with CopyAttachments [a,b,c],
            // removing b then c records [1,2]. A photo added on this page is not in
            // CopyAttachments and records nothing.
            RemoveAttach = new DelegateCommand<AttachViewModel>(
                attachModel =>
                    {
                        // An entry without an Attach is ignored and does not mark the form as
                        // changed.
                        if (attachModel.Attach == null) return;
                        _isViewModelChanged = true;
                        if (Info != null)
                        {
                            if(Info.Action == SendType.Forward || Info.Action == SendType.Edit)
                            {
                                if(CopyAttachments != null && 
                                    CopyAttachments.Contains(attachModel.Attach))
                                {
                                    if (_indexesAttachToRemove == null)
                                    {
                                        _indexesAttachToRemove = new List<int>();
                                    }
                                    _indexesAttachToRemove.Add(CopyAttachments.IndexOf(attachModel.Attach));
                                }
                            }
                        }                       
                        Attachments.Remove(attachModel.Attach);
                        // The AttachmentsViewModel getter resyncs with Attachments on each read,
                        // so this notification makes it drop the removed item's view model.
                        RaisePropertyChanged("AttachmentsViewModel");
                    });
            // The body runs on the dispatcher because it shows message boxes and changes bound
            // state. The InProgress check blocks a second send while a request is still pending.
            Send = new NetworkCommand(() => Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (InProgress) return;
                    // CheckIsMailValid shows its own message for each failure, so only the return
                    // is needed here.
                    if (!CheckIsMailValid())
                    {
                        return;
                    }

                    // When OK is chosen for an over-limit list, this flag makes GetComposedMail
                    // keep only the first MaxAttachmentsCount attachments. Cancel aborts the send.
                    var attachVolumeError = false;
                    if (Attachments.Count > MaxAttachmentsCount)
                    {
                        attachVolumeError = true;
                        //MessageBox-представление
                        if (MessageBox.Show(Strings.WriteMail_ToManyAttachments,
                            Strings.WriteMailPage_Attention,
                            MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                        {
                            return;
                        }
                    }

                    var tokens = _handlersFabric.AccountService.AccountInfo.Tokens;
                    var sender = new MailSender();

                    // Info.Action tells the sender whether this is a new mail, reply, reply-all,
                    // forward or edit. ActedMail is the original mail the action applies to.
                    var parameters = new SendMailParameters
                        {                            
                            Tokens = tokens,
                            ActedMail = ActedMail,
                            Action = Info.Action,
                            Mail = GetComposedMail(attachVolumeError),
                            IndexesAttachToRemove = _indexesAttachToRemove
                        };
                    // Locks the form before the async call. SendMailCallback clears InProgress
                    // again on every outcome. IsSendButtonEnabled depends on InProgress, so it is
                    // raised explicitly.
                    IsHideSIP = true;
                    InProgress = true;
                    InProgressText = Strings.WriteMail_Process_Sending;
                    RaisePropertyChanged("IsSendButtonEnabled");
                    sender.SendMailAsync(RequestContext.UiCreate, parameters, SendMailCallback);
                }));
            // The IsWithPriority setter marks the form as changed but raises no notification, so
            // each priority command raises it.
            SetPriority = new DelegateCommand(() =>
                {
                    IsWithPriority = true;
                    RaisePropertyChanged("IsWithPriority");
                });
            UnsetPriority = new DelegateCommand(() =>
                {
                    IsWithPriority = false;
                    RaisePropertyChanged("IsWithPriority");
                });
            // Always cancels the default back navigation. ClosePageAction then decides whether to
            // go back or ask about saving a draft.
            BackKeyPress = new DelegateCommand<ExtendedCommandParameter>(x =>
                {
                    ClosePageAction();
                    ((CancelEventArgs)x.EventArgs).Cancel = true;
                });
        }

        /// <summary>
        /// Queued on the dispatcher so the bound EmailItems changes on the UI thread whatever
        /// thread raised the event.
        /// </summary>
        private void ContactsViewModelContactsLoaded()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    EmailItems = _contactsViewModel.ContactsByPriority;
                });
        }

        /// <summary>
        /// Unlocks the form first on every outcome, then handles the result in order. A missing
        /// auth stops here. No network shows the offline notice. A server error shows its message.
        /// Success finishes the send and leaves the page.
        /// </summary>
        private void SendMailCallback(CallbackResult<string> result)
        {
            IsHideSIP = false;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    InProgress = false;
                    RaisePropertyChanged("IsSendButtonEnabled");
                });
            if (AuthChecker.CheckNoAuth(result)) { return; }
            if (result.Result == CallbackResults.NoNetwork)
            {
                App.ShowNetworkUnavailable();
                return;
            }
            if (result.Result == CallbackResults.ServerError && !string.IsNullOrWhiteSpace(result.ResultObject))
            {
                var addresses = result.ResultObject.GetEmails();
                if (addresses.Any())
                {
                    string notValidMessage =
                        addresses.Count() == 1
                            ? string.Format(Strings.WriteMail_ViewModel_ErrorIncorrectAddressMessage, addresses.FirstOrDefault())
                            : string.Format(Strings.WriteMail_ViewModel_ErrorFewIncorrectAddressMessage,
                                            addresses.Aggregate((a, b) => a + ", " + b));

                    Deployment.Current.Dispatcher.BeginInvoke(() => MessageBox.Show(notValidMessage, Strings.WriteMail_ViewModel_Error_IncorrectAdressess, MessageBoxButton.OK));
                }
                else
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => MessageBox.Show(result.ResultObject));
                }
                return;
            }

            // On success the original mail records which kind of response was sent. The local
            // draft is cleared and _needToSave is turned off, so StoreDraft will not bring the
            // draft back. New recipients are added to contacts before returning to the list.
            if (result.Result == CallbackResults.Successful)
            {
                if (Info.ActedMail != null)
                    Info.ActedMail.UpdateResponseType(Info.Action);
                ClearDraft();
                _needToSave = false;
                AddNewContacts();
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                        {
                                            PageNavigationHelper.ShowMainListPage(true, PageNavigationHelper.NavigateMethod.BackOrNavigate, false);
                                            App.ShowToast(Strings.WriteMail_SentToast_Header);
                                        });
            }
        }

        /// <summary>
        /// Collects To and, when present, CC addresses, and adds them to contacts on a pool thread
        /// so the UI is not held up.
        /// </summary>
        private void AddNewContacts()
        {
            var emailList = Emails.ParseEmailList();
            if (!String.IsNullOrEmpty(EmailsCC))
            {
                emailList = emailList.Concat(EmailsCC.ParseEmailList()).ToList();
            }
            ThreadPool.QueueUserWorkItem(x => _contactsViewModel.AddNewContacts(emailList));
        }

        /// <summary>
        /// Runs when the user chooses Draft in the close dialog. A null choice does nothing. It
        /// builds both the full mail and a header-only record, and both are placed in the drafts
        /// folder.
        /// </summary>
        private void DraftCallback(object messBoxResult)
        {
            if ((DraftMessageBoxResult)messBoxResult == null) return;
            IsHideSIP = false;
            var tokens = _handlersFabric.AccountService.AccountInfo.Tokens;
            var sender = new MailSender();

            var parameters = new SendMailParameters
            {                
                ActedMail = ActedMail,
                Action = SendType.Draft,
                Tokens = tokens,
                Mail = GetComposedMail(),
                MailHeader = GetComposedMailHeader(),
                IndexesAttachToRemove = this._indexesAttachToRemove
            };
            parameters.Mail.FolderId = Constants.FOLDER_DRAFT;
            parameters.MailHeader.FolderId = Constants.FOLDER_DRAFT;
            // When a draft is edited, its id is reused so the saved draft replaces it instead of
            // adding a new one; a reply or forward saved as a draft is a new mail.
            if (Info.Action == SendType.Edit)
            {
                parameters.Mail.Id = Info.ActedMail.Mail.Id;
                parameters.MailHeader.Id = Info.ActedMail.Mail.Id;
            }
            else parameters.Mail.Id = parameters.MailHeader.Id = string.Empty;
            // Copies the recipients into To_From on the header record.
            parameters.MailHeader.To_From = parameters.MailHeader.To;

            sender.SendMailAsync(RequestContext.UiCreate, parameters, x =>
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            InProgress = false;
                            RaisePropertyChanged("IsSendButtonEnabled");
                        });
                    if (AuthChecker.CheckNoAuth(x)) { return; }
                    // Without a network the draft is written to the local cache so it still shows
                    // in the list. A new draft gets an id of whole seconds since the Unix epoch
                    // plus "_offline", for example 1700000000 becomes "1700000000_offline".
                    // GetDraftFullInfo looks for "offline" in the id to load such a draft from the
                    // cache instead of the server.
                    if (x.Result == CallbackResults.NoNetwork)
                    {
                        if (parameters.Mail.Id.IsEmpty())
                        {
                            parameters.Mail.Id =
                                Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds) + "_offline";
                            parameters.MailHeader.Id = 
                                Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds) + "_offline";
                        }
                        var cacheHander = _handlersFabric.CacheHandler;
                        parameters.MailHeader.To_From =  Emails;

                        parameters.MailHeader.To = Emails;
                        parameters.MailHeader.From =
                            parameters.MailHeader.FromFull =
                            _handlersFabric.AccountService.AccountInfo.Account;

                        cacheHander.SaveMailToList(parameters.MailHeader);
                        cacheHander.SaveMailFull(parameters.Mail, true);
                    }

                    // A cached offline save counts as saved. The page clears the local draft and
                    // closes just as it does after a server save.
                    if (x.Result == CallbackResults.Successful || x.Result == CallbackResults.NoNetwork)
                    {
                        ClearDraft();
                        // A successful save of a draft opened from Drafts removes its locally
                        // cached copy, so an "_offline" one does not show up twice and a server one
                        // opens again with what was saved.
                        if (x.Result == CallbackResults.Successful && parameters.ActedMail != null && parameters.ActedMail.FolderId == Constants.FOLDER_DRAFT)
                            _handlersFabric.CacheHandler.DeleteMail(parameters.Mail);                        
                        _needToSave = false;
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                {
                                                    PageNavigationHelper.ShowMainListPage(true, PageNavigationHelper.NavigateMethod.BackOrNavigate, false);
                                                    App.ShowToast(Strings.WriteMail_DraftToast_Header);
                                                });
                    }
                });
        }

        /// <summary>
        /// Builds the list-row form of the mail: no body, the current time as its date, and only a
        /// count of attachments.
        /// </summary>
        private Mail GetComposedMailHeader()
        {
            return new Mail
            {
                Id = this.ActedMail == null ? string.Empty : this.ActedMail.Id,
                FolderId = this.ActedMail == null ? string.Empty : this.ActedMail.FolderId,
                Subject = this.Subject,
                To = this.Emails,
                CC = this.EmailsCC,
                FromFull = string.Empty,
                Priority = this.IsWithPriority ? 1 : 0,
                DateFull = DateTime.Now.ToUnixTicks(),
                Attachfiles = this.Attachments == null ? 0 : this.Attachments.Count
            };
        }

        /// <summary>
        /// The text box uses "\r" as its line break, and each "\r" becomes Environment.NewLine
        /// here. For example, "Hi\rBob" becomes "Hi\r\nBob" where NewLine is "\r\n". RestoreDraft
        /// reverses this. A null Body is sent as an empty string.
        /// </summary>
        private Mail GetComposedMail(bool cutAttachments = false)
        {
            string body = Body;
            if(body != null)
            {
                var bodyBuilder = new StringBuilder(Body);
                bodyBuilder.Replace("\r", Environment.NewLine);
                body = bodyBuilder.ToString();
            }else
            {
                body = string.Empty;
            }
            // Has_Html_Part 0 marks the body as plain text. When cutAttachments is set, Take keeps
            // the first MaxAttachmentsCount attachments in their current order.
            return new Mail
            {
                Id = this.ActedMail == null ? string.Empty : this.ActedMail.Id,
                FolderId = this.ActedMail == null ? string.Empty : this.ActedMail.FolderId,
                Subject = Subject,
                To = Emails,                
                CC = EmailsCC,
                Let_Body = body,
                Has_Html_Part = 0,
                Priority = IsWithPriority ? 1 : 0,
                Attachments = cutAttachments ? Attachments.Take(WriteMailPageViewModel.MaxAttachmentsCount).ToList() : Attachments.ToList(),
                AttachmentHost = AttachmentHost,
                DateFull = DateTime.Now.ToUnixTicks()
            };
        }


        /// <summary>
        /// Checks run in order, and the first failure stops with a message box. The checks are: at
        /// least one of To or CC, every parsed address valid, and then a non-empty body,
        /// attachments, or the user's consent to send an empty mail.
        /// </summary>
        private bool CheckIsMailValid()
        {
            if (string.IsNullOrEmpty(Emails) && string.IsNullOrEmpty(EmailsCC))
            {
                MessageBox.Show(Strings.WriteMail_ViewModel_Error_NoAdressee, Strings.WriteMail_ViewModel_Error_ImpossibleToSend,
                                      MessageBoxButton.OK);

                return false;
            }

            var emailsError = Emails == null
                ? new List<string>()
                : Emails.ParseEmailList().Where(x => !x.IsValidEmail());
            var emailsCcError = EmailsCC == null
                ? new List<string>()
                : EmailsCC.ParseEmailList().Where(x => !x.IsValidEmail());
            var overall = emailsError.Union(emailsCcError);
            if (overall.Any())
            {
                string notValidMessage =
                    overall.Count() == 1
                        ? string.Format(Strings.WriteMail_ViewModel_ErrorIncorrectAddressMessage,
                                        overall.FirstOrDefault())
                        : string.Format(Strings.WriteMail_ViewModel_ErrorFewIncorrectAddressMessage,
                                        overall.Aggregate((a, b) => a + ", " + b));

                MessageBox.Show(notValidMessage, Strings.WriteMail_ViewModel_Error_IncorrectAdressess,
                                MessageBoxButton.OK);
               return false;
            }

            // The body counts as empty if nothing but whitespace is left after removing the
            // signature. An exactly empty SignBody means no signature, so Body is tested as is. A
            // null SignBody means the default Strings.MailSign. For example, Body "\r\rSIG" with
            // SignBody "SIG" trims to "", so it passes only with attachments or an OK.
            var preferences = _handlersFabric.AccountService.GetPreferences(Account);
            return (!string.IsNullOrEmpty(preferences.SignBody != null && preferences.SignBody.Equals(string.Empty)
                ? Body
                : Body.Replace(preferences.SignBody ?? Strings.MailSign, String.Empty).Trim())) ||
                Attachments.Count != 0 ||
                MessageBox.Show(
                    Strings.WriteMail_ViewModel_Error_EmptyBodyText,
                    Strings.WriteMail_ViewModel_Error_EmptyBodyCaption, MessageBoxButton.OKCancel) ==
                MessageBoxResult.OK;
        }

        /// <summary>
        /// An InvalidOperationException from the chooser shows a message, and any result other than
        /// OK then ends the handler without adding anything.
        /// </summary>
        void AttachSelected_Callback(object sender, PhotoResult e)
        {
            if (e.Error != null && e.Error is InvalidOperationException)
            {
                MessageBox.Show(Strings.WriteMail_ZuneAttached);
            }

            if (e.TaskResult != TaskResult.OK)
            {               
                return;
            }

            // FileSize is in kilobytes: whole kilobytes plus one. For example, 1500 bytes gives 1
            // + 1 = 2 and 2048 bytes gives 3. The file name uses the current tick count so
            // repeated photos get distinct names.
            var attach = new Attach
            {
                FileName = "attach-" + DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture) + ".jpg",
                Data = e.ChosenPhoto.ToByteArray(),
                FileSize = (int)(e.ChosenPhoto.Length / 1024 + 1),
                ContentType = "image",
                IsNeedUploadFwd = true
            };            
            // The limit is on the total of all attachments, 25 * 1024 = 25600 KB. For example,
            // 25000 KB already attached plus a 700 KB photo gives 25700, which is rejected, and
            // nothing is added.
            int sumSize = Attachments.Sum(a => a.FileSize) + attach.FileSize;
            if (Info.Action == SendType.Forward)
            {
                attach.IsNeedUploadFwd = true;
            }
            if (sumSize >= 25 * 1024)
            {
                MessageBox.Show(Strings.ContactsMessageBox_Error_AttachmentsSize);
                return;
            }
            _needToSave = true;
            Attachments.Add(attach);
            RaisePropertyChanged("AttachmentsViewModel");
            _isViewModelChanged = true;
        }

        /// <summary>
        /// Loads the full original mail when only its header was passed in. On a cached or fresh
        /// result it sets both ActedMail and the keeper's mail, so later reads see the body and
        /// attachments.
        /// </summary>
        private void GetMailBody()
        {
            var accountInfo = _handlersFabric.AccountService.AccountInfo;
            _handlersFabric.MailGetter.GetMailAsync(
                RequestContext.UiCreate,
                new GetMailParameters
                {
                    MailId = Info.ActedMail.MailHeader.Id,
                    Tokens = accountInfo.Tokens
                }, new CacheParameters(),
                (result => 
                {
                    if (result.Result == CallbackResults.FromCache || result.Result == CallbackResults.Successful)
                    {
                        ActedMail = result.ResultObject.Mail;
                        if (Info.ActedMail != null)
                        {
                            Info.ActedMail.Mail = result.ResultObject.Mail;
                        }
                    }
                }));
        }

        /// <summary>
        /// A fresh fill needs a registered ToSendMailInfoKeeper and no stored local draft.
        /// Otherwise the stored draft is restored, and a keeper that is present stays in the
        /// locator. With neither, RestoreDraft returns false and the fields keep their previous
        /// values.
        /// </summary>
        public void NavigatedTo()
        {
            var accountInfo = _handlersFabric.AccountService.AccountInfo;
            if (accountInfo != null)
            {
                Account = accountInfo.Account;
            }

            IsHideSIP = false;

            if (_objectLocator.Contains<ToSendMailInfoKeeper>() && !HasStoredDraft(_handlersFabric.CacheHandler))
            {
                Info = _objectLocator.Get<ToSendMailInfoKeeper>();
                // The keeper is removed once it is read, so a later navigation to this page
                // restores the draft or keeps the current form instead of refilling from the same
                // keeper.
                _objectLocator.Remove<ToSendMailInfoKeeper>();
                Attachments.Clear();
                if (_attachmentsViewModel != null)
                {
                    _attachmentsViewModel.Clear();
                }
                RaisePropertyChanged("AttachmentsViewModel");
                ActedMail = Info.ActedMail == null ? null : Info.ActedMail.Mail;
                // Any action other than New needs the original mail's content, so it is fetched
                // when only the header is known.
                if (ActedMail == null && Info.Action != SendType.New)
                {
                    GetMailBody();
                }
                _contactsViewModel.LoadContacts(RequestContext.UiAddressbook);
                IsShowCopy = false;
                // Resets the form before the action-specific fill. These setters go through
                // CheckChanges, which is why _isViewModelChanged is reset at the end of this
                // branch.
                EmailsCC = Subject = Emails = string.Empty;
                IsWithPriority = false;
                _indexesAttachToRemove = null;
                _needToSave = true;
                switch (Info.Action)
                {
                    // The no-subject and no-addressee placeholder strings are turned back into
                    // empty fields. Commas become semicolons to match the separator the form uses.
                    // The full draft body and attachments load on a pool thread through
                    // GetDraftFullInfo.
                    case SendType.Edit:
                        //тема
                        Subject =
                            (Info.ActedMail.MailHeader.Subject == Strings.WITHOUT_SUBJECT)
                                ? String.Empty : Info.ActedMail.MailHeader.Subject;
                        //кому
                        if (Info.ActedMail.MailHeader.To != Strings.WITHOUT_ADDRESSEE)
                        {
                            Emails = Info.ActedMail.MailHeader.To.Replace(",", ";");
                        }
                        //копия
                        EmailsCC = Info.ActedMail.MailHeader.CC.Replace(",", ";");
                        ThreadPool.QueueUserWorkItem(x => GetDraftFullInfo());
                        break;
                    // Attachments and CopyAttachments are separate collections that hold the same
                    // Attach objects. Removing an item from the first leaves the second intact, so
                    // RemoveAttach can look up the original index.
                    case SendType.Forward:
                        //копия аттачей
                        if(Info.ActedMail.Mail != null && Info.ActedMail.Mail.Attachments != null)
                        {
                            Attachments = new ObservableCollection<Attach>(Info.ActedMail.Mail.Attachments);
                            CopyAttachments = new ObservableCollection<Attach>(Info.ActedMail.Mail.Attachments);
                        }
                        AttachmentHost = Info.ActedMail.Mail != null ? Info.ActedMail.Mail.AttachmentHost : null;

                        //тема
                        if (Info.ActedMail.Mail == null || string.IsNullOrEmpty(Info.ActedMail.Mail.SubjectFwd))
                        {
                            Subject = "Fwd: " +  (string.IsNullOrEmpty(Info.ActedMail.MailHeader.Subject) ? "your mail" : Info.ActedMail.MailHeader.Subject);
                        }
                        else
                        {
                            Subject = Info.ActedMail.Mail.SubjectFwd;
                        }
                        //тело
                        Body = GetCompletedBody(Info.Action);
                        break;
                    case SendType.Reply:
                    case SendType.ReplyAll:
                        // A reply to a mail in FOLDER_SEND goes to FromFull. In other folders it
                        // goes to ReplyTo when set, else FromFull.
                        if (Info.Action == SendType.Reply)
                        {
                            // For mails in folder FOLDER_SEND, reply goes to the sender's full
                            // address. In other folders it goes to ReplyTo when that is set.
                            if(Info.ActedMail.MailHeader.FolderId != Constants.FOLDER_SEND)
                            {
                                Emails = string.IsNullOrEmpty(Info.ActedMail.MailHeader.ReplyTo)
                                ? Info.ActedMail.MailHeader.FromFull
                                : Info.ActedMail.MailHeader.ReplyTo;
                            }else
                            {
                                Emails = Info.ActedMail.MailHeader.FromFull;
                            }                            
                        }
                        if (Info.Action == SendType.ReplyAll)
                        {
                            Emails = string.IsNullOrEmpty(Info.ActedMail.MailHeader.ReplyTo)
                                ? Info.ActedMail.MailHeader.FromFull
                                : Info.ActedMail.MailHeader.ReplyTo;
                            var toEmails = String.Join(";", Info.ActedMail.MailHeader.To.ParseEmailList().Where(x => !x.Contains(Account)));
                            var copyEmails = String.Join(";", Info.ActedMail.MailHeader.CC.ParseEmailList().Where(x => !x.Contains(Account)));
                            if ((!string.IsNullOrEmpty(toEmails)) && !(Info.ActedMail.MailHeader.FolderId.Equals(Constants.FOLDER_SEND)))
                            {
                                EmailsCC = !string.IsNullOrEmpty(copyEmails)
                                    ? string.Format("{0};{1}", copyEmails, toEmails)
                                    : toEmails;
                            }
                            else
                            {
                                EmailsCC = !string.IsNullOrEmpty(copyEmails)
                                    ? string.Format("{0};{1}", copyEmails, toEmails)
                                    : toEmails;
                                Emails = Info.ActedMail.MailHeader.FromFull;
                            }
                            IsShowCopy = EmailsCC.Length > 1;
                        }
                        //тема
                        if (Info.ActedMail.Mail != null && String.IsNullOrEmpty(Info.ActedMail.Mail.SubjectRe))
                        {
                            Subject = "Re: " + (string.IsNullOrEmpty(Info.ActedMail.MailHeader.Subject) ? "your mail" : Info.ActedMail.MailHeader.Subject);
                        }
                        else
                        {
                            Subject = Info.ActedMail.Mail != null ? Info.ActedMail.Mail.SubjectRe : string.Empty;
                        }

                       
                        //тело
                        Body = GetCompletedBody(Info.Action);
                        break;
                    // A new mail can be prefilled with To, subject and CC from the keeper. Its
                    // body is the keeper's body text followed by the signature block from
                    // GetCompletedBody.
                    case SendType.New:
                        if (Info.ActedMail != null
                            && !String.IsNullOrEmpty(Info.ActedMail.MailHeader.To))
                        {
                            //кому
                            Emails = Info.ActedMail.MailHeader.To;
                        }
                        if (Info.ActedMail != null
                            && !String.IsNullOrEmpty(Info.ActedMail.Subject))
                        {
                            //тема
                            Subject = Info.ActedMail.Subject;
                        }
                        if (Info.ActedMail != null
                            && !String.IsNullOrEmpty(Info.ActedMail.MailHeader.CC))
                        {
                            //копия
                            EmailsCC = Info.ActedMail.MailHeader.CC;
                            IsShowCopy = true;
                        }
                        //тело
                        Body = (ActedMail != null ? ActedMail.Let_Body : null) + GetCompletedBody(Info.Action);
                        break;
                    default:
                        break;
                }
                
                // Subject, Body, EmailsCC and IsShowCopy raise no notifications in their setters,
                // so the whole form is announced here after filling.
                RaisePropertyChanged("IsShowCopy");
                RaisePropertyChanged("Subject");
                RaisePropertyChanged("Emails");
                RaisePropertyChanged("EmailsCC");
                RaisePropertyChanged("ActedMail");
                RaisePropertyChanged("IsMailAttached");
                RaisePropertyChanged("ActedMailDate");
                RaisePropertyChanged("IsWithPriority");
                RaisePropertyChanged("IsSendButtonEnabled");
                // Priority for an edited draft is restored before the change flag is reset, so it
                // does not count as a user edit.
                if (Info.Action == SendType.Edit)
                {
                    IsWithPriority = Info.ActedMail.IsHiPriority;
                }
                RaisePropertyChanged("Body");
                _isViewModelChanged = false;
            }
            else
            {
                // Restoring a draft also rebuilds Info, so the rest of the page works just as
                // after a fresh fill.
                RestoreDraft();
                _contactsViewModel.LoadContacts(RequestContext.UiAddressbook);
                RaisePropertyChanged("AttachmentsViewModel");
                RaisePropertyChanged("IsShowCopy");
                RaisePropertyChanged("Subject");
                RaisePropertyChanged("Emails");
                RaisePropertyChanged("EmailsCC");
                RaisePropertyChanged("ActedMail");
                RaisePropertyChanged("IsMailAttached");
                RaisePropertyChanged("ActedMailDate");
                RaisePropertyChanged("IsWithPriority");
                RaisePropertyChanged("IsSendButtonEnabled");
                RaisePropertyChanged("Body");
            }
        }

        /// <summary>
        /// Builds the text that goes under the cursor. It starts with the signature and is
        /// followed, for a reply or forward, by the quoted original. A null SignBody uses the
        /// default signature, and an empty one adds none. For example, a reply with signature "S"
        /// and original "a\nb" gives "\r\rS\r\r&lt;date&gt; &lt;From&gt; &lt;Emails&gt;:\r&gt;
        /// a\r&gt; b".
        /// </summary>
        private String GetCompletedBody(SendType sendType)
        {
            var preferences = _handlersFabric.AccountService.GetPreferences(Account);
            string body = string.Empty;
            if (preferences.SignBody == null)
            {
                body = "\r\r" + Strings.MailSign;
            }else if (preferences.SignBody != "")
            {
                body = "\r\r" + preferences.SignBody;
            }
            string let_body = string.Empty;
            if (ActedMail != null)
            {
                switch (sendType)
                {
                    case SendType.Reply:
                    case SendType.ReplyAll:
                    case SendType.Forward:

                        // Each line of the original is prefixed with "\r> ". When the original
                        // body is empty, the reply or forward header is still added with nothing
                        // quoted.
                        if (!ActedMail.Body.IsEmpty())
                        {
                            // The converted body is quoted when the mail is marked HTML or has no
                            // HTML part. Otherwise the raw Let_Body is quoted.
                            using (var sr =
                                    new StringReader((ActedMail.IsHTMLBody || 
                                                    ActedMail.Has_Html_Part == 0) ? ActedMail.Let_Body_Converted : ActedMail.Let_Body))
                            {
                                var bodyBuilder = new StringBuilder(let_body);
                                string line;
                                while ((line = sr.ReadLine()) != null)
                                {
                                    bodyBuilder.Append("\r> "); bodyBuilder.Append(line);
                                }
                                let_body = bodyBuilder.ToString();
                            }
                        }
                        // The reply attribution uses Emails, which NavigatedTo has already set to
                        // the reply recipient before calling this method.
                        if (sendType == SendType.Reply || sendType == SendType.ReplyAll)
                        {
                            let_body = String.Format("{0} {1} {2}:{3}",
                                Info.ActedMail.MailHeader.DateConverted.ToLongDateString() + Info.ActedMail.MailHeader.DateConverted.ToString(" HH:mmtt zzz"),
                                Strings.From,
                                Emails,
                                let_body);
                        }
                        // The forward header block lists From, then To and CC only when they are
                        // non-blank, then Date and Subject, then the quoted text.
                        if (sendType == SendType.Forward)
                        {
                            let_body = String.Format(
                                            "-------- {0} --------\r{1} {2}{3}{4}\r{5}: {6}\r{7} {8}\r\r{9}",
                                            Strings.ForwardedMessage,
                                            Strings.WriteMail_ActedMail_Title_From,
                                            Info.ActedMail.MailHeader.FromFull,
                                            string.IsNullOrWhiteSpace(Info.ActedMail.MailHeader.To) ? string.Empty : string.Format("\r{0} {1}", Strings.WriteMail_Title_To, Info.ActedMail.MailHeader.To),
                                            string.IsNullOrWhiteSpace(Info.ActedMail.MailHeader.CC) ? string.Empty : string.Format("\r{0} {1}", Strings.WriteMail_Title_CC, Info.ActedMail.MailHeader.CC),
                                            Strings.Date,
                                            Info.ActedMail.MailHeader.DateConverted.ToLongDateString() + Info.ActedMail.MailHeader.DateConverted.ToString(" HH:mmtt zzz"),
                                            Strings.WriteMail_Title_Subject,
                                            Info.ActedMail.MailHeader.Subject,
                                            let_body
                                            );
                        }
                        break;
                }

            }

            // Two more "\r" always separate the signature from the quoted part, even when both are
            // empty.
            return body + "\r\r" + let_body;
        }

        /// <summary>
        /// Runs on a pool thread when an edit opens. Drafts with "offline" in the id exist only in
        /// the local cache, made by DraftCallback, so their body and attachment bytes are read from
        /// Info.ActedMail.Mail and the cache. All other drafts are fetched from the server into
        /// UpdateDraftInfo.
        /// </summary>
        private void GetDraftFullInfo()
        {
            if (!Info.ActedMail.MailHeader.Id.Contains("offline"))
            {
                var accountInfo = _handlersFabric.AccountService.AccountInfo;

                _handlersFabric.MailGetter.GetMailAsync(
                    RequestContext.UiCreate,
                    new GetMailParameters
                        {
                            MailId = Info.ActedMail.MailHeader.Id,
                            Tokens = accountInfo.Tokens
                        }, new CacheParameters(), UpdateDraftInfo);
            }
            else
            {
                Body = Info.ActedMail.Mail.Body;
                if((Info.ActedMail.Mail.Attachments != null) && (Info.ActedMail.Mail.Attachments.Count > 0))
                {
                    RestoreLocalAttaches();
                }
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                        {
                                            RaisePropertyChanged("AttachmentsViewModel");
                                            RaisePropertyChanged("Body");
                                        }); 
            }
        }

        /// <summary>
        /// Offline draft attachments are not on the server, so each one gets its bytes back from
        /// the cache and is marked for upload. The new view models are initialised on the
        /// dispatcher.
        /// </summary>
        private void RestoreLocalAttaches()
        {
            var cacheHander = _handlersFabric.CacheHandler;
            foreach (var attach in Info.ActedMail.Mail.Attachments)
            {
                attach.Data = cacheHander.GetFile(attach).Data;
                attach.IsNeedUploadFwd = true;
            }
            Attachments = new ObservableCollection<Attach>(Info.ActedMail.Mail.Attachments);
            Deployment.Current.Dispatcher.BeginInvoke(()=> AttachmentsViewModel.Each(x => x.Init()));
        }

        /// <summary>
        /// A server result also refreshes the stored sign tokens. Both cached and server results
        /// fill the form. The body's "\n" becomes "\r" to match the text box, and commas in the
        /// address fields become semicolons.
        /// </summary>
        private void UpdateDraftInfo(CallbackResult<GetMailCallback> result)
        {
            if (AuthChecker.CheckNoAuth(result)) { return; }
            if (result.Result == CallbackResults.Successful)
            {
                var accountInfo = _handlersFabric.AccountService.AccountInfo;
                accountInfo.Tokens.SignTokens = result.ResultObject.Tokens;
                _handlersFabric.AccountService.AccountInfo = accountInfo;
            }
            if (result.Result == CallbackResults.Successful || result.Result == CallbackResults.FromCache)
            {
                Subject = result.ResultObject.Mail.Subject;
                var body = result.ResultObject.Mail.Let_Body_Converted ?? result.ResultObject.Mail.Let_Body;
                if (body != null)
                {
                    Body = body.Replace('\n', '\r');
                }
                if (Info.ActedMail.MailHeader.To != Strings.WITHOUT_ADDRESSEE)
                {
                    Emails = Info.ActedMail.MailHeader.To.Replace(",", ";");
                }
                EmailsCC = result.ResultObject.Mail.CC.Replace(",", ";");
                IsShowCopy = EmailsCC.Length > 1;
                AttachmentHost = result.ResultObject.Mail.AttachmentHost;
                // Server attachments are merged by PartID, and only those not already in
                // Attachments are added. CopyAttachments is rebuilt from just those new ones, so
                // RemoveAttach indexes refer to this list.
                if(result.ResultObject.Mail.Attachments != null)
                {
                    CopyAttachments = new ObservableCollection<Attach>();
                    result.ResultObject.Mail.Attachments.Each(x => 
                        {
                            var isNew = Attachments.All(i => i.PartID != x.PartID);
                            if(isNew)
                            {
                                Attachments.Add(x);
                                CopyAttachments.Add(x);
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                    RaisePropertyChanged("AttachmentsViewModel"));

                            }
                        });
                }
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        RaisePropertyChanged("IsShowCopy");
                        RaisePropertyChanged("Subject");
                        RaisePropertyChanged("Body");
                        RaisePropertyChanged("ActedMail");
                        RaisePropertyChanged("IsMailAttached");
                        RaisePropertyChanged("ActedMailDate");
                        RaisePropertyChanged("Emails");
                        RaisePropertyChanged("EmailsCC");
                    });
            }
        }        

        /// <summary>
        /// Goes straight back when nothing changed and the contacts picker is not open. Otherwise
        /// it shows the draft dialog, at most once at a time. Delete discards the local draft and
        /// leaves. Draft locks the form and saves through DraftCallback. A null choice leaves the
        /// page open.
        /// </summary>
        private void ClosePageAction()
        {
            //Если вьюмодель не изменилась, значит закрываем страницу
            //Если в данный момент открыта вьюмодель контактов то это значит что мы вернулиь назад в писали письмо
            if(!_isViewModelChanged && !ContactsOpen)
            {
                PageNavigationHelper.GoBack();
                return;
            }
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    InProgress = false;
                    RaisePropertyChanged("IsSendButtonEnabled");
                });
            if (!_draftMessageBoxController.IsShown && !ContactsOpen)
            {
                _draftMessageBoxController.Show(
                    ApplicationExtensions.RootFrame(Application.Current),
                    choice =>
                        {
                            if(choice == null) {return;}
                            if (choice.Result == DraftMessageBoxResults.Delete)
                            {
                                ClearDraft();
                                _needToSave = false;
                                PageNavigationHelper.GoBack();
                            }
                            if (choice.Result == DraftMessageBoxResults.Draft)
                            {
                                IsHideSIP = true;
                                InProgress = true;
                                InProgressText = Strings.WriteMail_Process_Saving;
                                RaisePropertyChanged("IsSendButtonEnabled"); 
                                DraftCallback(choice);
                            }
                        });
            }            
        }

        /// <summary>
        /// Does nothing without an account or without Info. When _needToSave is false, the stored
        /// local draft is cleared instead. Otherwise the current form is composed and stored with
        /// its action, so RestoreDraft can rebuild Info later.
        /// </summary>
        public void StoreDraft()
        {
            if (Account == null)
            {
                return;
            }
            if (!_needToSave)
            {
                ClearDraft();
                return;
            } 
            if (Info != null)
            {                
                ActedMail = GetComposedMail();
                _handlersFabric.CacheHandler.SaveLocalDraft(ActedMail, Info.Action);
            }
        }

        public static bool HasStoredDraft(CacheHandler cacheHandler)
        {
            return cacheHandler.GetLocalDraft() != null;
        }

        /// <summary>
        /// Storing null with SendType.None is how the local draft is cleared.
        /// </summary>
        public void ClearDraft()
        {
            _handlersFabric.CacheHandler.SaveLocalDraft(null, SendType.None);
        }

        /// <summary>
        /// Returns false when nothing is stored or the stored mail is null. On success it wraps the
        /// mail in a new MailViewModel as Info.ActedMail and turns "\r\n" back into the text box's
        /// "\r". Attachments are taken from the draft only when the form has none. The stored copy
        /// is cleared and _needToSave is set, so StoreDraft writes it again later.
        /// </summary>
        public bool RestoreDraft()
        {
            var localDraft = _handlersFabric.CacheHandler.GetLocalDraft();
            if (localDraft == null) { return false; }

            ActedMail = localDraft.Mail;

            //null mail => corrupted data
            if (ActedMail == null)
            {
                return false;
            }
            Info = new ToSendMailInfoKeeper()
                {
                    Action = localDraft.SendType,
                    ActedMail = new MailViewModel(ActedMail, null, null,_objectLocator)
                };

            // When these values differ from the current ones, the setters mark the form as
            // changed, so closing asks about the draft instead of just going back.
            Body = ActedMail.Let_Body.Replace("\r\n", "\r");
            Subject = ActedMail.Subject;
            Emails = ActedMail.To;
            EmailsCC = ActedMail.CC;
            IsWithPriority = ActedMail.Priority == 1;
            AttachmentHost = ActedMail.AttachmentHost;

            if (Attachments.Count == 0)
            {
                Attachments = new ObservableCollection<Attach>(ActedMail.Attachments);
            }

            _handlersFabric.CacheHandler.SaveLocalDraft(null, SendType.None);
            _needToSave = true;

            return true;
        }

        #region Properties

        public ICommand ShowCopy { get; set; }
        
        public ICommand GetAttach { get; set; }

        public ICommand RemoveAttach { get; set; }

        public ICommand Close { get; set; }

        public ICommand Send { get; set; }

        public ICommand SetPriority { get; set; }

        public ICommand UnsetPriority { get; set; }

        public bool ContactsOpen { get; set; }

        public ICommand BackKeyPress { get; set; }



        /// <summary>
        /// Its IsShown flag stops ClosePageAction from stacking a second draft dialog.
        /// </summary>
        private readonly MessageBoxService<DraftMessageBox, DraftMessageBoxResult> _draftMessageBoxController =
            new MessageBoxService<DraftMessageBox, DraftMessageBoxResult>();    

        /// <summary>
        /// Null until NavigatedTo fills it from the keeper or RestoreDraft builds it. Send,
        /// RemoveAttach and IsMailAttached read it.
        /// </summary>
        public ToSendMailInfoKeeper Info;        

        private string _account;

        public string Account
        {
            get { return _account; }
            set
            {
                _account = value;
                RaisePropertyChanged("Account");
            }
        }      
        private List<Contact> _emailItems;
        public List<Contact> EmailItems
        {
            get
            {
                return _emailItems;
            }
            set
            {
                _emailItems = value;
                RaisePropertyChanged("EmailItems");
            }
        }
        /// <summary>
        /// Null until the first original attachment is removed, and reset to null on each fresh
        /// fill. It goes unchanged into both send and draft parameters.
        /// </summary>
        private List<int> _indexesAttachToRemove;

        public ObservableCollection<Attach> CopyAttachments { get; set; }
        public ObservableCollection<Attach> Attachments { get; set; }
        private List<AttachViewModel> _attachmentsViewModel;       
        /// <summary>
        /// Resyncs with Attachments by reference on each read. It adds one view model per Attach
        /// not yet covered, built from a freshly composed mail with Init queued on the dispatcher.
        /// It drops view models whose Attach is gone. It returns a copy, so callers cannot change
        /// the cached list.
        /// </summary>
        public List<AttachViewModel> AttachmentsViewModel
        {
            get
            {
                if (_attachmentsViewModel == null)
                {
                    _attachmentsViewModel = new List<AttachViewModel>();
                }

                var attachViewModelsToAdd =
                    Attachments.Where(att => _attachmentsViewModel.FirstOrDefault(vm => vm.Attach == att) == null).ToList();

                if (attachViewModelsToAdd.Any())
                {
                    var addingItems = attachViewModelsToAdd.Select(x => new AttachViewModel(GetComposedMail(), x, _handlersFabric, _attachmentsViewModel, true)).ToList();
                    addingItems.Each(x=>Deployment.Current.Dispatcher.BeginInvoke(x.Init));
                    _attachmentsViewModel.AddRange(addingItems);
                }

                var attachViewModelsToRemove = _attachmentsViewModel.Where(attvm => !(Attachments.Contains(attvm.Attach))).ToList();
                if (attachViewModelsToRemove.Any())
                {
                    attachViewModelsToRemove.Each(attvm => _attachmentsViewModel.Remove(attvm));
                }
                return _attachmentsViewModel.ToList();
            }
        }
        public string AttachmentHost { get; set; }

        private String _subject;
        /// <summary>
        /// Subject and Body mark changes but raise no notification, so callers raise it after
        /// setting them.
        /// </summary>
        public String Subject
        {
            get { return _subject; }
            set
            {
                CheckChanges(_subject, value);
                _subject = value;
            }
        }

        private String _body;
        public String Body
        {
            get { return _body; }
            set
            {
                CheckChanges(_body, value);
                _body = value;
            }
        }

        private String _emails;
        /// <summary>
        /// Emails also raises IsSendButtonEnabled, because the button depends on there being a
        /// recipient.
        /// </summary>
        public String Emails
        {
            get { return _emails; }
            set
            {
                CheckChanges(_emails, value);
                _emails = value;
                RaisePropertyChanged("IsSendButtonEnabled");
            }
        }

        private String _emailsCc;
        public String EmailsCC
        {
            get { return _emailsCc; }
            set
            {
                CheckChanges(_emailsCc, value);
                _emailsCc = value;
            }
        }

        private bool _isWithPriority;
        public bool IsWithPriority
        {
            get { return _isWithPriority; }
            set
            {
                _isWithPriority = value;
                _isViewModelChanged = true;
            }
        }

        /// <summary>
        /// Flags a change only when the values differ and at least one of them is non-empty by
        /// IsEmpty. For example, "" to "a" is flagged.
        /// </summary>
        private void CheckChanges(string oldValue,string newValue)
        {
            if (!oldValue.IsEmpty() || !newValue.IsEmpty())
            {
                if (oldValue != newValue)
                {
                    _isViewModelChanged = true;
                }
            }
        }

        public Mail ActedMail { get; set; }

        /// <summary>
        /// False while editing a draft, because the draft itself is in the editor rather than shown
        /// as an attached original. Info must be set before this is read.
        /// </summary>
        public bool IsMailAttached
        {
            get
            {
                return Info.Action != SendType.Edit && ActedMail != null;
            }
        }

        /// <summary>
        /// Falls back to the current time when no original mail is shown.
        /// </summary>
        public DateTime ActedMailDate
        {
            get
            {
                return IsMailAttached ? ActedMail.DateFull.FromUnixTicks() : DateTime.Now;
            }
        }

        public bool IsShowCopy { get; set; }

        private bool _isHideSIP;
        public bool IsHideSIP
        {
            get
            {
                return _isHideSIP;
            }
            set
            {
                _isHideSIP = value;
                RaisePropertyChanged("IsHideSIP");
            }
        }

        private string _inProgressText;
        public string InProgressText
        {
            get
            {
                return _inProgressText;
            }
            set
            {
                _inProgressText = value;
                RaisePropertyChanged("InProgressText");
            }
        }                

        /// <summary>
        /// Requires a non-blank To field and no send or save in progress. A CC-only mail therefore
        /// cannot be sent from the button, although CheckIsMailValid accepts it.
        /// </summary>
        public bool IsSendButtonEnabled
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Emails) && !InProgress;
            }
        }

        #endregion
    }
}
