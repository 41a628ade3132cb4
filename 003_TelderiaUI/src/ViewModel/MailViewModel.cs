using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using Telderia.Api;
using Telderia.Api.Handlers;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.MessageBoxes;
using Telderia.UI.Model;
using Telderia.UI.Services;
using Telderia.UI.ViewModel.Page;
using Toolkit;
using Toolkit.Application;
using Toolkit.Extensions;
using Toolkit.Linq;
using Toolkit.Services;
using Toolkit.UI;

namespace Telderia.UI.ViewModel
{
	public class MailViewModel : NotificationObject
	{
		private readonly MainPageViewModel _mainPageViewModel;
		private readonly ApiHandlersFabric _handlersFabric;
		private readonly ObjectLocator _objectLocator;

		/// <summary>
		/// This is an Operation collector. Every flag or unflag operation on the
		/// particular mail gets collected within the mail.
		/// </summary>
		public List<PendingOperation> PendingOperations = new List<PendingOperation>();

		#region Constructor
		public MailViewModel(Mail mail, ApiHandlersFabric handlersFabric, MainPageViewModel mainPageViewModel, ObjectLocator objectLocator)
		{
			Mail = mail;
			_mainPageViewModel = mainPageViewModel;
			_handlersFabric = handlersFabric;
			_objectLocator = objectLocator;

			// Read, unread, flag and unflag all follow one pattern. The UI is updated at once, the
			// server is called, and the UI flag is restored on any result other than Ok. The cache
			// is written only on Ok.
			MarkAsRead = new NetworkCommand(() =>
			{
				// When the header is already read the command does nothing, so repeated taps send
				// no duplicate request.
				if (!MailHeader.IsRead)
				{
					Deployment.Current.Dispatcher.BeginInvoke(() =>
					{
						SetIsRead(true);
					});

					var accountInfo = _handlersFabric.AccountService.AccountInfo;

					var currentHandler = new MailHandler();
					currentHandler.MarkMailsReadAsync(RequestContext.UiMessage, new MarkMailHeadersParameters
					{
						Tokens = accountInfo.Tokens,
						MarkedMailsId = new List<string> { MailHeader.Id }
					}, x =>
					{
						// Rollback and the network notice touch bound properties and therefore go
						// through the dispatcher. The cache save below runs on the callback's own
						// thread.
						Deployment.Current.Dispatcher.BeginInvoke(() =>
						{
							if (x.Result != CallbackResults.Successful)
							{
								SetIsRead(false);
							}

							// NetworkUnavailable also counts as a failure, so the flag is rolled
							// back and the notice is shown as well.
							if (x.Result == CallbackResults.NoNetwork)
							{
								App.ShowNetworkUnavailable();
							}
						});
						if (x.Result == CallbackResults.Successful)
						{
							_handlersFabric.CacheHandler.SaveMailToList(MailHeader);
						}
					});
				}
			});

			MarkAsUnread = new NetworkCommand(() =>
			{
				if (MailHeader.IsRead)
				{
					Deployment.Current.Dispatcher.BeginInvoke(() =>
					{
						SetIsRead(false);
					});

					var accountInfo = _handlersFabric.AccountService.AccountInfo;

					var currentHandler = new MailHandler();
					currentHandler.MarkMailsUnreadAsync(RequestContext.UiMessage, new MarkMailHeadersParameters
					{
						Tokens = accountInfo.Tokens,
						MarkedMailsId = new List<string> { MailHeader.Id }
					}, x =>
					{
						Deployment.Current.Dispatcher.BeginInvoke(() =>
						{
							if (x.Result != CallbackResults.Successful)
							{
								SetIsRead(true);
							}

							if (x.Result == CallbackResults.NoNetwork)
							{
								App.ShowNetworkUnavailable();
							}
						});
						if (x.Result == CallbackResults.Successful)
						{
							_handlersFabric.CacheHandler.SaveMailToList(MailHeader);
						}
					});
				}
			});

			// ChangeRead and ChangeFlag read the current state when they run and forward to the
			// matching network command. That command checks the header again before acting.
			ChangeRead = new DelegateCommand(() =>
			{
				if (IsRead)
				{
					MarkAsUnread.Execute(null);
				}
				else
				{
					MarkAsRead.Execute(null);
				}
			});

			MarkAsFlagged = new NetworkCommand(() =>
			{
				if (!MailHeader.IsFlagged)
				{
					Deployment.Current.Dispatcher.BeginInvoke(() =>
					{
						SetIsFlagged(true);
					});

					AccountInfo accountInfo = _handlersFabric.AccountService.AccountInfo;

					var currentHandler = new MailHandler();
					currentHandler.MarkMailFlagAsync(RequestContext.UiMessage, new MarkMailHeadersParameters
					{
						Tokens = accountInfo.Tokens,
						MarkedMailsId = new List<string> { MailHeader.Id }
					}, x =>
					{
						Deployment.Current.Dispatcher.BeginInvoke(() =>
						{
							if (x.Result != CallbackResults.Successful)
							{
								SetIsFlagged(false);
							}

							if (x.Result == CallbackResults.NoNetwork)
							{
								App.ShowNetworkUnavailable();
							}
						});
						if (x.Result == CallbackResults.Successful)
						{
							_handlersFabric.CacheHandler.SaveMailToList(MailHeader);
						}
					});
				}
			});

			MarkAsUnflagged = new NetworkCommand(() =>
			{
				if (MailHeader.IsFlagged)
				{
					Deployment.Current.Dispatcher.BeginInvoke(() =>
					{
						SetIsFlagged(false);
					});

					var accountInfo = _handlersFabric.AccountService.AccountInfo;

					var currentHandler = new MailHandler();
					currentHandler.MarkMailUnflagAsync(RequestContext.UiMessage, new MarkMailHeadersParameters
					{
						Tokens = accountInfo.Tokens,
						MarkedMailsId = new List<string> { MailHeader.Id }
					}, x =>
					{
						Deployment.Current.Dispatcher.BeginInvoke(() =>
						{
							if (x.Result != CallbackResults.Successful)
							{
								SetIsFlagged(true);
							}

							if (x.Result == CallbackResults.NoNetwork)
							{
								App.ShowNetworkUnavailable();
							}
						});
						if (x.Result == CallbackResults.Successful)
						{
							_handlersFabric.CacheHandler.SaveMailToList(MailHeader);
						}
					});
				}
			});

			ChangeIsShowDetails = new DelegateCommand(() =>
			{
				IsShowDetails = !IsShowDetails;
			});

			ChangeIsShowAttachments = new DelegateCommand(() =>
			{
				IsShowAttachments = !IsShowAttachments;
			});

			ChangeFlag = new DelegateCommand(() =>
			{
				if (IsFlagged)
				{
					MarkAsUnflagged.Execute(null);
				}
				else
				{
					MarkAsFlagged.Execute(null);
				}
			});

			// Move, Delete, Spam and NotSpam pass null callbacks and keep the async default, so
			// the list updates at once.
			Move = new NetworkCommand(() =>
			{
				Deployment.Current.Dispatcher.BeginInvoke(() =>
				{
					MoveMail(null, null);
				});
			});

			Delete = new NetworkCommand(() =>
			{
				Deployment.Current.Dispatcher.BeginInvoke(() =>
				{
					DeleteMail(null);
				});
			});

			Spam = new NetworkCommand(() =>
			{
				Deployment.Current.Dispatcher.BeginInvoke(() =>
				{
					MarkASpamMail(null);
				});
			});

			NotSpam = new NetworkCommand(() =>
			{
				Deployment.Current.Dispatcher.BeginInvoke(()=>
				{
					MarkAsNotSpamMail(null);
				});
			});
		}
		#endregion

		#region Commands

		/// <summary>
		/// Move callback method for all MoveMail methods
		/// </summary>
		/// <param name="folder">folder which is selected for the move</param>
		/// <param name="doneCallback">call back for successful move</param>
		/// <param name="cancelCallback">call back for cancellation of move</param>
		/// <param name="isasync">Whether the operation is performed asynchronously. If false, the method is in fact synchronous. Defaults to true.</param>
		private void FolderSelectedCallback(Folder folder, Action doneCallback, Action cancelCallback, 
			bool isasync = true)
		{
			// A null folder means the picker was dismissed. Only cancelCallback runs then, and no
			// server call is made.
			if (folder != null)
			{
				var accountInfo = _handlersFabric.AccountService.AccountInfo;

				var currentHandler = new MailHandler();
				Action moveMail = () =>
				{
					// The source folder is captured before the optimistic move, because the
					// rollback needs the folder the mail came from.
					string origfolder = Mail.FolderId;

					// Async op , we move it to the new folder immediately
					if (isasync)
					{
						// doneCallback runs before MoveToFolder in both modes, so callers see it
						// before the list changes.
						if (doneCallback != null)
						{
							doneCallback();
						}

						MoveToFolder(folder.Id);
					}

					currentHandler.MoveMailsAsync(RequestContext.UiMessage, new MoveMailsParameters
					{
						FromFolderId = origfolder,
						Tokens = accountInfo.Tokens,
						MovingMails = new List<Mail> { Mail },
						ToFolder = folder
					}, x =>
					{
						// Async roll back to original folder incase of failure
						if (isasync)
						{
							if (x.Result != CallbackResults.Successful)
							{
								MoveToFolder(origfolder);
							}
						}
						else
						{
							// sync op, we move only after move is complete
							if (x.Result == CallbackResults.Successful)
							{
								if (doneCallback != null)
								{
									doneCallback();
								}

								MoveToFolder(folder.Id);
							}
						}

						// ack toast
						if (x.Result == CallbackResults.Successful)
						{
							App.ShowToast(string.Format(Strings.MoveToast_Header, folder.Name), "", null);
						}

						if (x.Result == CallbackResults.NoNetwork)
						{
							App.ShowNetworkUnavailable();
						}
					});
				};
				// A locked target folder needs a login first. The move runs only when the dialog
				// returns a result with LoggedIn set; a null result or a failed login drops the
				// move silently, and cancelCallback is not called.
				if (folder.LockedStatus == FolderLockStatus.Locked)
				{
					_objectLocator.Put(folder);
					var messageBox = new MessageBoxService<LoginToFolderMessageBox, LoginMessageBoxResult>();
					messageBox.Show((Microsoft.Phone.Controls.PhoneApplicationFrame)Application.Current.RootFrame(), x =>
					{
						if (x == null)
						{
							return;
						}

						if (!x.LoggedIn)
						{
							return;
						}

						// The matching folder in the main page list is marked Authorized so later
						// moves skip the login. FirstOrDefault returns null if folder is not in that
						// list, and this line then throws.
						_mainPageViewModel.Folders.FirstOrDefault(i => i.Id == folder.Id).LockedStatus = FolderLockStatus.Unlocked;
						_handlersFabric.CacheHandler.UpdateFolder(folder);
						moveMail();
					});
					return;
				}
				moveMail();
				return;
			}
			if (cancelCallback != null)
			{
				cancelCallback();
			}
		}
		/// <summary>
		/// Sets the flagged flag for an email and records the pending operation.
		/// </summary>
		/// <param name="isFlagged">State of the flag</param>
		public void SetIsFlagged(bool isFlagged)
		{
			// Header and mail are kept in step, both stored as 1 or 0. Every call appends to
			// PendingOperations, rollbacks included. For example, a failed flag leaves SetFlag
			// followed by UnsetFlag.
			MailHeader.Flagged = isFlagged ? 1 : 0;
			PendingOperations.Add(isFlagged?PendingOperation.SetFlag:PendingOperation.UnsetFlag);

			Mail.Flagged = isFlagged ? 1 : 0;
			// FlagVisibility is derived from IsFlagged, so both notifications are needed.
			RaisePropertyChanged("IsFlagged");
			RaisePropertyChanged("FlagVisibility");
		}

		/// <summary>
		/// Sets the read flag for an email through the main page view model.
		/// </summary>
		/// <param name="isRead">Boolean switch storing the read flag</param>
		public void SetIsRead(bool isRead)
		{
			// The read state lives in the main page view model, which updates the shared header.
			// This class only raises its own IsRead.
			_mainPageViewModel.SetIsRead(MailHeader, isRead);
			RaisePropertyChanged("IsRead");
		}

		/// <summary>
		/// Updates the mail to folder Id in the UI.
		/// </summary>
		/// <param name="newFolderId"></param>
		public void MoveToFolder(string newFolderId)
		{
			_mainPageViewModel.MoveToFolder(MailHeader, newFolderId);
		}

		/// <summary>
		/// Moves a single email to folder
		/// </summary>
		/// <param name="doneCallback">Callback of pushing asynchronous changes to header  </param>
		/// <param name="cancelCallback">Callback in the event of cancelling asynchronous changes to header</param>
		/// <param name="isasync">Whether the operation is performed asynchronously. If false, the method is in fact synchronous. Defaults to true.</param>
		public void MoveMail(Action doneCallback, Action cancelCallback, bool isasync = true)
		{
			// The folder list is refreshed before the picker is built, so the dialog shows current
			// folders.
			_mainPageViewModel.UpdateFolders();
			// doneCallback and cancelCallback are forwarded as they are, so the same caller
			// actions run whichever way the picker ends.
			Action showSelectFoldersMessageBox = () =>
			{
				var messageBox = new MessageBoxService<FoldersMessageBox, Folder>();
				messageBox.Show((Microsoft.Phone.Controls.PhoneApplicationFrame)Application.Current.RootFrame(),
					folder => FolderSelectedCallback(folder, doneCallback: doneCallback, cancelCallback: cancelCallback, isasync: isasync));
			};

			// Only invoke using dispatcher if not already in UI thread.
			// Attempts to act otherwise will lead to exceptions when trying to show a modal dialog.
			if (Deployment.Current.Dispatcher.CheckAccess()) showSelectFoldersMessageBox();
			else Deployment.Current.Dispatcher.BeginInvoke(showSelectFoldersMessageBox);
		}

		/// <summary>
		/// Deletes a mail. Moves to Trash if not in Trash. Otherwise Deletes the mail from Trash.
		/// </summary>
		/// <param name="endCallback">Callback after the operation terminates</param>
		/// <param name="isasync">Whether the operation is performed asynchronously. If false, the method is in fact synchronous. Defaults to true.</param>
		public void DeleteMail(Action endCallback, bool isasync = true)
		{
			// Mails whose Id contains "offline" never reach the server; they are only removed from
			// the folder list and the cache, so no rollback is needed.
			if (Mail.Id.Contains("offline"))
			{
				var foldersource = _mainPageViewModel.Folders.First(y => y.Id == Mail.FolderId);
				_mainPageViewModel.RemoveMailsFromFolder(MailHeader, foldersource);

				_handlersFabric.CacheHandler.DeleteMail(Mail);
				_mainPageViewModel.UpdateMails(Mail.FolderId);

				return;
			}
			var accountInfo = _handlersFabric.AccountService.AccountInfo;

			var currentHandler = new MailHandler();
			// Mail.FolderId is preferred; the header's folder is the fallback when the mail has
			// none.
			string origfolder = Mail.FolderId ?? MailHeader.FolderId;

			// Deleting from FOLDER_BIN sends an empty target folder, and any other folder targets
			// FOLDER_BIN. The toast choice below rests on the same test.
			string toFolder = origfolder.Equals(Constants.FOLDER_BIN) ? string.Empty : Constants.FOLDER_BIN;// Move to trash or if already in trash complete delete
			// For Async we invoke and return
			if (isasync)
			{
				if (endCallback != null)
				{
					endCallback();
				}
				// Async delete moves the header through the dispatcher, so the move lands after
				// the code that called this method.
				Deployment.Current.Dispatcher.BeginInvoke(() =>
				{
					MoveToFolder(toFolder);
				});
			}
			currentHandler.RemoveMailsAsync(RequestContext.UiMessage, new MoveMailsParameters
			{
				Tokens = accountInfo.Tokens,
				MovingMails = new List<Mail> { Mail },
				FromFolderId = origfolder
			}, x =>
			{
				// If Async we try to rollback
				if (isasync)
				{
					if (x.Result != CallbackResults.Successful)
					{
						Deployment.Current.Dispatcher.BeginInvoke(() =>
						{
							MoveToFolder(origfolder);
						});
					}
				}
				else
				{
					// Else if sync we invoke the callbacg and move to folder
					if (x.Result == CallbackResults.Successful)
					{
						if (endCallback != null)
						{
							endCallback();
						}
						MoveToFolder(toFolder);
					}
				}

				if (x.Result == CallbackResults.Successful)
				{
					// The toast text depends on where the mail went, not where it came from.
					App.ShowToast((toFolder.Equals(Constants.FOLDER_BIN) ? Strings.DeleteBinToast_Header : Strings.DeleteToast_Header), "", null, false, 3, false);
				}

				if (x.Result == CallbackResults.NoNetwork)
				{
					App.ShowNetworkUnavailable();
				}
			});
		}

		/// <summary>
		/// Marks a mail as Spam. 
		/// </summary>
		/// <param name="endCallback">Callback after the operation terminates</param>
		/// <param name="isasync">Whether the operation is performed asynchronously. If false, the method is in fact synchronous. Defaults to true.</param>
		public void MarkASpamMail(Action endCallback, bool isasync = true)
		{
			var accountInfo = _handlersFabric.AccountService.AccountInfo;
			var currentHandler = new MailHandler();

			// origfolder is the rollback target if reporting fails after the mail was moved to
			// FOLDER_SPAM.
			string origfolder = Mail.FolderId;
			// Move to spam folder as it is Async
			if (isasync)
			{
				if (endCallback != null)
				{
					endCallback();
				}

				MoveToFolder(Constants.FOLDER_SPAM);
			}
			currentHandler.ReportAbuseAsync(RequestContext.UiMessage, new MarkMailsParameters
			{
				Tokens = accountInfo.Tokens,
				MarkedMails = new[] { Mail }
			}, x =>
			{
				// Move back if Async and failed
				if (isasync)
				{
					if (x.Result != CallbackResults.Successful)
					{
						MoveToFolder(origfolder);
					}
				}
				else
				{
					// Else Sync operation and move
					if (x.Result == CallbackResults.Successful)
					{
						if (endCallback != null)
						{
							endCallback();
						}

						MoveToFolder(Constants.FOLDER_SPAM);
					}
				}

				if (x.Result == CallbackResults.Successful)
				{
					App.ShowToast(Strings.SpamToast_Header, "", null);
				}

				if (x.Result == CallbackResults.NoNetwork)
				{
					App.ShowNetworkUnavailable();
				}
			});

		}
		/// <summary>
		/// Marks the present mail as Not Span. By default the mail is moved to the Inbox folder.
		/// </summary>
		/// <param name="endCallback">Callback after the operation terminates</param>
		/// <param name="isasync">Whether the operation is performed asynchronously. If false, the method is in fact synchronous. Defaults to true.</param>
		public void MarkAsNotSpamMail(Action endCallback, bool isasync = true)
		{
			var accountInfo = _handlersFabric.AccountService.AccountInfo;
			var currentHandler = new MailHandler();
			// Async op then Move it to location
			if (isasync)
			{
				if (endCallback != null)
				{
					endCallback();
				}

				// The async path always moves to FOLDER_INBOX and rolls back to FOLDER_SPAM, whatever
				// folder the mail was in before.
				MoveToFolder(Constants.FOLDER_INBOX);
			}
			currentHandler.MarkMailNotSpam(RequestContext.UiMessage, new MarkMailsParameters
			{
				Tokens = accountInfo.Tokens,
				MarkedMails = new[] { Mail }
			}, x =>
			{
				// If ASync and failed rollback
				if (isasync)
				{
					if (x.Result != CallbackResults.Successful)
					{
						MoveToFolder(Constants.FOLDER_SPAM);
					}
				}
				else
				{
					// Sync then you move after completion
					if (x.Result == CallbackResults.Successful)
					{
						if (endCallback != null)
						{
							endCallback();
						}

						MoveToFolder(Constants.FOLDER_INBOX);
					}
				}

				if (x.Result == CallbackResults.Successful)
				{
					App.ShowToast(Strings.NotSpamToast_Header, "", null);
				}

				if (x.Result == CallbackResults.NoNetwork)
				{
					App.ShowNetworkUnavailable();
				}
			});
		}

		public ICommand Spam { get; set; }
		public ICommand NotSpam { get; set; }
		public ICommand Delete { get; set; }
		public ICommand Move { get; set; }
		public ICommand MarkAsRead { get; set; }
		public ICommand MarkAsUnread { get; set; }
		public ICommand ChangeRead { get; set; }
		public ICommand MarkAsFlagged { get; set; }
		public ICommand MarkAsUnflagged { get; set; }
		public ICommand ChangeFlag { get; set; }
		public ICommand ChangeIsShowDetails { get; set; }
		public ICommand ChangeIsShowAttachments { get; set; }
		public ICommand Select { get; set; }
		public ICommand ChangeSelection { get; set; }
		#endregion

		#region Delegations
		public Mail MailHeader { get; set; }

		public Mail Mail { get; set; }

		private bool _isSelected;
		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				_isSelected = value;
				RaisePropertyChanged("IsSelected");
			}
		}

		private bool _isShowDetails;
		public bool IsShowDetails
		{
			get
			{
				return _isShowDetails;
			}
			set
			{
				_isShowDetails = value;
				RaisePropertyChanged("IsShowDetails");
			}
		}

		private bool _isShowAttachments;
		public bool IsShowAttachments
		{
			get
			{
				return _isShowAttachments;
			}
			set
			{
				_isShowAttachments = value;
				RaisePropertyChanged("IsShowAttachments");
			}
		}

		private bool _showHideAttachments;
		public bool ShowHideAttachments
		{
			get
			{
				return _showHideAttachments;
			}
			set
			{
				_showHideAttachments = value;
				RaisePropertyChanged("ShowHideAttachments");
				RaisePropertyChanged("CountAttachments");
			}
		}
		public bool IsNotSpam
		{
			get
			{
				return !Mail.FolderId.Equals(Constants.FOLDER_SPAM);
			}
		}
		public bool IsBigHTMLBody
		{
			get { return Mail.IsBigHTMLBody; }
		}
		public bool IsRead
		{
			get { return MailHeader.IsRead; }
		}
		public bool IsHiPriority
		{
			get { return MailHeader.IsHiPriority; }
		}
		public bool IsLoPriority
		{
			get { return MailHeader.IsLoPriority; }
		}
		public bool HasPriority
		{
			get { return MailHeader.IsHiPriority || MailHeader.IsLoPriority; }
		}
		public string PrioritySign
		{
			get
			{
				if (MailHeader.IsHiPriority)
				{
					return "!";
				}
				if (MailHeader.IsLoPriority)
				{
					return "↓";
				}
				return string.Empty;
			}
		}
		public MailResponseType ResponseType
		{
			get { return MailHeader.ResponseType; }
		}
		public bool IsReplied
		{
			get { return MailHeader.Reply > 0; }
		}
		public bool IsForwarded
		{
			get { return MailHeader.Forward > 0; }
		}
		public DateTime DateConverted
		{
			get { return MailHeader.DateConverted; }
		}
		public string Body
		{
			get { return Mail.Body; }
		}
		public string Snippet
		{
			get { return MailHeader.Snippet; }
		}
		public string[] EmailsFrom
		{
			get { return MailHeader.FromFull.ParseEmailList().ToArray(); }
		}
		public string[] EmailsTo
		{
			get { return MailHeader.To.ParseEmailList().ToArray(); }
		}
		public string[] EmailsCC
		{
			get { return MailHeader.CC.ParseEmailList().ToArray(); }
		}

		private List<AttachViewModel> _attachments;
		public List<AttachViewModel> Attachments
		{
			get
			{
				// When the mail has no attachment list, the visibility is collapsed and a fresh
				// empty list is returned each time without caching. Once built, the view models
				// are cached until the instance is replaced.
				if (Mail.Attachments == null)
				{
					AttachmentsVisibility = Visibility.Collapsed;
					return new List<AttachViewModel>();
				}
				if (_attachments == null)
				{
					_attachments = new List<AttachViewModel>();
					Mail.Attachments.Each(x =>
					{
						// The getter is passed into each attachment view model while the cache is
						// still being filled. It returns the same _attachments list that is under
						// construction.
						var attachViewModel = new AttachViewModel(Mail, x, _handlersFabric, Attachments);
						_attachments.Add(attachViewModel);
						attachViewModel.Init();
					});
				}
				// Visibility is only ever set to Visible here, never back to Collapsed, for a
				// non-null but empty list.
				if (_attachments.Count > 0)
				{
					AttachmentsVisibility = Visibility.Visible;
				}
				return _attachments;
			}
		}

		public Visibility AttachVisibility
		{
			get { return (!MailHeader.IsWithAttaches ? Visibility.Collapsed : Visibility.Visible); }
		}

		private Visibility _attachmentsVisibility;
		public Visibility AttachmentsVisibility
		{
			get
			{
				return _attachmentsVisibility;
			}
			set
			{
				_attachmentsVisibility = value;
				RaisePropertyChanged("AttachmentsVisibility");
			}
		}

		/// <summary>
		/// This is the count from the mail itself, not the number of built attachment view models.
		/// </summary>
		public int CountAttachments
		{
			get { return Mail.Attachfiles_Items; }
		}

		public bool IsFlagged
		{
			get { return MailHeader.IsFlagged; }
		}

		public Visibility FlagVisibility
		{
			get { return (IsFlagged ? Visibility.Visible : Visibility.Collapsed); }
		}

		/// <summary>
		/// For folder FOLDER_SEND the recipients decide the fallback text; for every other folder the
		/// senders do. For example, a header in FOLDER_SEND with an empty To returns the
		/// unknown-recipient text.
		/// </summary>
		public string To_From
		{
			get
			{
				if (MailHeader.FolderId == Constants.FOLDER_SEND)
				{
					// Handle the case of offline drafts with no To
					if (EmailsTo.Length == 0)
					{
						return Strings.ReadMail_UnknownRecipient;
					}
					return MailHeader.To_From;
				}
				else
				{
					// Handle the case of any mail with no From
					if (MailHeader.FolderId != Constants.FOLDER_SEND && EmailsFrom.Length == 0)
					{
						return Strings.ReadMail_UnknownSender;
					}
					return MailHeader.To_From;
				}
			}
		}
		public string Subject
		{
			get { return MailHeader.Subject; }
		}

		public Visibility IsFromVisible
		{
			get { return (MailHeader.FolderId == Constants.FOLDER_SEND && MailHeader.From.Length > 0 ? Visibility.Visible : Visibility.Collapsed); }
		}
		public Visibility IsFromSplashVisible
		{
			get { return (MailHeader.FolderId == Constants.FOLDER_SEND && MailHeader.From.Length == 0 ? Visibility.Visible : Visibility.Collapsed); }
		}

		public Visibility IsToVisible
		{
			// In FOLDER_SEND the To row needs more than one address, because To_From already shows a
			// single recipient.
			get { return ((MailHeader.FolderId != Constants.FOLDER_SEND && EmailsTo.Length > 0) || (MailHeader.FolderId == Constants.FOLDER_SEND && EmailsTo.Length > 1) ? Visibility.Visible : Visibility.Collapsed); }
		}
		public Visibility IsToSplashVisible
		{
			get { return (MailHeader.FolderId != Constants.FOLDER_SEND && EmailsTo.Length == 0 ? Visibility.Visible : Visibility.Collapsed); }
		}
		public Visibility IsToCollapsed
		{
			get { return (MailHeader.FolderId == Constants.FOLDER_SEND && EmailsTo.Length == 0 ? Visibility.Collapsed : Visibility.Visible); }
		}
		#endregion

		public void UpdateResponseType(SendType sendType)
		{
			// A missing header makes this a no-op.
			if (MailHeader == null)
			{
				return;
			}
			Deployment.Current.Dispatcher.BeginInvoke(() =>
			{
				switch (sendType)
				{
					// Reply sets Reply; Forward and ForwardAttach set Forward.
					// Other send types change nothing but still raise the notifications.
					case SendType.Reply:
						MailHeader.Reply = 1;
						break;
					case SendType.ForwardAttach:
					case SendType.Forward:
						MailHeader.Forward = 1;
						break;
				}

				// Both the header and this view model raise ResponseType, so bindings on either
				// object refresh.
				MailHeader.NotifyPropertyChanged("ResponseType");
				RaisePropertyChanged("ResponseType");
			});
		}

		public void UpdateHeader(Mail mailHeader)
		{
			// An empty subject in the new header is replaced by the current one, so a partial
			// refresh does not blank the subject line.
			if (String.IsNullOrEmpty(mailHeader.Subject))
			{
				mailHeader.Subject = MailHeader.Subject;
			}
			MailHeader = mailHeader;
			RaisePropertyChanged("MailHeader");
		}

		public void UpdateMail(Mail mail, Mail mailHeader)
		{
			// Updates for a different mail, or when no mail is held yet, are ignored.
			if (Mail == null || Mail.Id != mail.Id)
			{
				return;
			}
			if (mailHeader != null)
			{
				// The header's attachment count is set from the new mail, counting a null list as
				// zero.
				mailHeader.Attachfiles = (mail.Attachments ?? new List<Attach>()).Count;
				UpdateHeader(mailHeader);
			}

			var oldMail = Mail;

			// The known folder is copied onto the incoming mail, so an optimistic move is not
			// overwritten by stale server data.
			if (Mail.FolderId != null)
			{
				mail.FolderId = Mail.FolderId;
			} 
			Mail = mail;

			// Body and attachment bindings are refreshed only when the old mail lacked them, which
			// is the first load of the full message.
			if (oldMail.Body == null)
			{
				Deployment.Current.Dispatcher.BeginInvoke(() =>
				{
					RaisePropertyChanged("IsBigHTMLBody");
					RaisePropertyChanged("Body");
					RaisePropertyChanged("DateConverted");
				});
			}

			if (oldMail.Attachments == null)
			{
				Deployment.Current.Dispatcher.BeginInvoke(() =>
				{
					RaisePropertyChanged("Attachments");
					RaisePropertyChanged("AttachVisibility");
				});
			}

			Deployment.Current.Dispatcher.BeginInvoke(()=>
			{
				// Setting this also raises CountAttachments. A count of 1 or more shows the
				// attachments toggle.
				ShowHideAttachments = mail.Attachfiles_Items >= 1;
				RaisePropertyChanged("IsFlagged");
				RaisePropertyChanged("IsRead");
				RaisePropertyChanged("ResponseType");
				RaisePropertyChanged("EmailsFrom");
				RaisePropertyChanged("EmailsTo");
				RaisePropertyChanged("EmailsCC");
				RaisePropertyChanged("Snippet");
				RaisePropertyChanged("Mail");
			});
		}

		/// <summary>
		/// These are the values recorded by SetIsFlagged, one per call.
		/// </summary>
		public enum PendingOperation
		{
			SetFlag,
			UnsetFlag
		}
	}
}
