/*
 * Keeps a per-account local copy of mail headers, full messages, folders, contacts, attachments,
 * previews, avatars, folder change stamps, a local draft and a tile counter on top of an
 * ICacheService store. Header lists per folder are held in a dictionary: a read loads the folder's
 * binary file once, a change replaces the dictionary entry and queues the folder, and a one-shot
 * timer or an explicit flush writes every queued list back. Full messages use their own versioned
 * binary layout, one file per message Id, while the other data goes straight through the store's
 * list and single-object calls. The in-memory state is guarded by SyncKnight, the same object the
 * store receives, and switching or removing an account flushes pending header lists first.
 */
namespace Telderia.Api.Service
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;

	using Telderia.Api.Parameters;
	using Telderia.Model;

	using Toolkit.Binary;
	using Toolkit.Linq;
	using Toolkit.Services;

	/// <summary>
	/// Обработчик кэширования.
	/// </summary>
	public class CacheHandler
	{
		/// <summary>
		/// Subfolder names inside the store: avatars, attachment previews, inline images, full
		/// message bodies and attachment data each have their own.
		/// </summary>
		private const string AvatarsFolder = "avatars";

		private const string AttachPreviewFolder = "attachthumbnails";

		private const string InletterImagesFolder = "inletterimages";

		private const string MailFolder = "emails";

		private const string AttachFolder = "attachments";

		/// <summary>
		/// Store keys for whole lists or single objects; LocalDraft is also the subfolder that
		/// holds the draft's attachment data.
		/// </summary>
		private const string ChangeTimeStamp = "ChangeTimeStamp";

		private const string AttachList = "attachList";

		private const string FoldersList = "foldersList";

		private const string ContactList = "contactList";

		private const string LocalDraft = "LocalDraft";

		private const string TileCounter = "TileCounter";

		/// <summary>
		/// Milliseconds between the first queued header-list change and the batched write; 5000 is
		/// five seconds, so several changes within that time cost one write per folder.
		/// </summary>
		private const int WriteDelay = 5000;

		private readonly ICacheService cache;

		/// <summary>
		/// Header lists keyed by folder Id; GetMailHeaderList hands out these same instances, so a
		/// caller that changes a returned list changes the cache directly.
		/// </summary>
		private readonly Dictionary<string, List<Mail>> memcacheHeaderList = new Dictionary<string, List<Mail>>();

		/// <summary>
		/// Folder Ids whose in-memory list still has to be written; PutMailHeaderList adds each Id
		/// at most once.
		/// </summary>
		private readonly List<string> writeFoldersList = new List<string>();

		/// <summary>
		/// One-shot timer that is non-null only while a write is pending; WriteMailHeaderLists
		/// disposes it and sets it to null so the next change starts a new one.
		/// </summary>
		private Timer writeTimer;

		private List<AvatarMetaData> _metaDataList;

		private List<AvatarMetaData> _metaAccountDataList;

		/// <summary>
		/// Folder change stamps, loaded from the store on first use and set back to null by
		/// SwitchAccount so the next account loads its own.
		/// </summary>
		private List<FolderMetaData> _foldersCts;

		/// <summary>
		/// Lock object shared with the store, which receives the same instance in the constructor,
		/// so store access and changes to the in-memory lists exclude each other.
		/// </summary>
		public object SyncKnight { get; private set; }

		/// <summary>
		/// Событие изменения заголовка письма.
		/// </summary>
		public Action<Mail> OnMailHeaderChanged;

		/// <summary>
		/// Событие удаления оффлайн письма.
		/// </summary>
		public Action<Mail> OnOfflineMailDelete;

		/// <summary>
		/// Конструктор по умолчанию обработчика кэширования.
		/// </summary>
		public CacheHandler()
		{
			this.SyncKnight = new object();
			cache = new BinaryCacheService(this.SyncKnight);
		}

		/// <summary>
		/// Only starting the thread happens under the lock; the thread's own work runs outside it
		/// unless that work locks SyncKnight itself.
		/// </summary>
		public void DoSyncIsoStoreBackgroundOperation(ThreadStart start)
		{
			lock (this.SyncKnight)
			{
				new Thread(start).Start();
			}
		}

		/// <summary>
		/// Runs the action while holding SyncKnight; the lock is reentrant, so the action may call
		/// other locking members of this class on the same thread.
		/// </summary>
		public void DoSyncIsoStoreAction(Action action)
		{
			lock (this.SyncKnight)
			{
				action();
			}
		}

		/// <summary>
		/// Переключение учётной записи.
		/// </summary>
		/// <param name="account">Электронный адрес учётной записи.</param>
		public void SwitchAccount(string account)
		{
			// Pending lists are written before Init so they land in the previous account's store;
			// clearing the dictionary and the change stamps afterwards makes the next reads load
			// the new account's data.
			this.FlushMemoryCacheData();
			this.cache.Init(account);
			this.memcacheHeaderList.Clear();
			this._foldersCts = null;
		}

		/// <summary>
		/// Запись кэшированных в памяти данных в хранилище.
		/// </summary>
		public void FlushMemoryCacheData()
		{
			this.WriteMailHeaderLists();
		}

		/// <summary>
		/// Удаление данных учетной записи.
		/// </summary>
		/// <param name="account">Учетная запись</param>
		public void RemoveAccountData(string account)
		{
			// Flushing first empties the write queue, so no queued header list is still waiting to
			// be written when the account's folder is deleted.
			this.FlushMemoryCacheData();
			this.cache.DeleteFolder(account);
		}

		/// <summary>
		/// Returns one page of a folder's cached headers, newest Id first; any failure yields an
		/// empty page instead of an exception.
		/// </summary>
		public List<Mail> GetMailHeaderList(GetMailListParameters parameters)
		{
			try
			{
				List<Mail> inCache = this.GetMailHeaderList(parameters.Folder.Id) ?? new List<Mail>();
				// Pages count from 1: with PAGE_ITEMS_COUNT of 20, page 3 skips 40 and takes the
				// 41st to 60th headers. The descending sort uses the default string comparer, not
				// the ordinal order the stored list is kept in.
				int skip = (parameters.Page - 1) * Constants.PAGE_ITEMS_COUNT;
				return inCache.OrderByDescending(x => x.Id).Skip(skip).Take(Constants.PAGE_ITEMS_COUNT).ToList();
			}
			catch
			{
				return new List<Mail>();
			}
		}

		/// <summary>
		/// Stores one server page of a folder: cached headers in the page's Id range (up to the
		/// newest for page 1, down to the oldest for a short last page) are replaced by the page,
		/// drafts saved offline stay, and the oldest headers go when the list outgrows
		/// MAX_MAILHEADERSCACHE_SIZE.
		/// </summary>
		public void SaveMailHeaderList(List<Mail> headers, GetMailListParameters parameters)
		{
			// The cached list is read before the merge; the merged result replaces it as a new
			// list instead of being edited in place.
			var folderId = parameters.Folder.Id;
			var inCache = this.GetMailHeaderList(folderId) ?? new List<Mail>();
			// Page Ids in ordinal order, so First is the smallest and LastOrDefault the largest Id
			// on the page.
			var ids = headers.Select(x => x.Id).OrderBy(x => x, StringComparer.Ordinal).ToList();
			// Only a full page sets a lower bound; a short page leaves minId null, so cached
			// headers below the page are dropped as past the folder's end.
			string minId = headers.Count < Constants.PAGE_ITEMS_COUNT ? null : ids.First();
			// Page 1 sets no upper bound, so cached headers above the page are dropped; later
			// pages keep everything above their largest Id.
			string maxId = parameters.Page <= 1 ? null : ids.LastOrDefault();
			// A cached header stays when it is not on the page and is offline, or the later page
			// came back empty, or it lies outside the page's range. Example for a full page 2 with
			// Ids 105, 110, 120: cached 100 and 130 stay, cached 115 goes, and the result is 100,
			// 105, 110, 120, 130 plus offline ones, sorted ordinally.
			var list = inCache
				.Where(x => !ids.Contains(x.Id)
					&& (x.Id.Contains("offline") || (parameters.Page > 1 && ids.Count == 0)
						|| (minId != null && string.CompareOrdinal(x.Id, minId) < 0)
						|| (maxId != null && string.CompareOrdinal(x.Id, maxId) > 0)))
				.Concat(headers)
				.OrderBy(x => x.Id, StringComparer.Ordinal)
				.ToList();
			// The list is in ascending ordinal Id order here, so trimming drops headers from the
			// low-Id end first.
			this.AdjustListToUsefulMemory(list, Constants.MAX_MAILHEADERSCACHE_SIZE);
			// Replaces the dictionary entry and queues the folder for the delayed write.
			this.PutMailHeaderList(list, folderId);
		}

		/// <summary>
		/// Сохранить письмо в список.
		/// </summary>
		/// <param name="toSave">Письмо. </param>
		public void SaveMailToList(Mail toSave)
		{
			// Any failure is swallowed, and in that case the change event is not raised.
			try
			{
				List<Mail> inCache = this.GetMailHeaderList(toSave.FolderId) ?? new List<Mail>();
				lock (this.SyncKnight)
				{
					// Replace-or-add by Id; the new header goes to the end, so the list is no
					// longer in Id order until SaveMailHeaderList sorts it again.
					Mail mailToRemove = inCache.FirstOrDefault(x => x.Id == toSave.Id);
					if (mailToRemove != null)
					{
						inCache.Remove(mailToRemove);
					}

					inCache.Add(toSave);
				}
				// The list edited above is the cached instance itself; this call only queues it
				// for writing.
				this.PutMailHeaderList(inCache, toSave.FolderId);

				// эвент при добавленном письме в список
				if (this.OnMailHeaderChanged != null)
				{
					this.OnMailHeaderChanged(toSave);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Обновление заголовка письма.
		/// </summary>
		/// <param name="toUpdate">Обновляемый заголовок.</param>
		public void UpdateMailHeaderIfBodyLoaded(Mail toUpdate)
		{
			try
			{
				// Copies just the snippet and body-cached flag onto the cached header; a header
				// missing from the folder's list leaves everything unchanged and raises no event.
				List<Mail> inCache = this.GetMailHeaderList(toUpdate.FolderId) ?? new List<Mail>();
				Mail mailToUpdate = inCache.FirstOrDefault(x => x.Id == toUpdate.Id);
				if (mailToUpdate != null)
				{
					mailToUpdate.Snippet = toUpdate.Snippet;
					mailToUpdate.IsBodyInCache = toUpdate.IsBodyInCache;
					this.PutMailHeaderList(inCache, toUpdate.FolderId);

					if (this.OnMailHeaderChanged != null)
					{
						this.OnMailHeaderChanged(mailToUpdate);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns the cached list instance for the folder, loading it from the store on first use;
		/// a missing file or an unknown format version caches and returns an empty list, never
		/// null.
		/// </summary>
		public List<Mail> GetMailHeaderList(string folderid)
		{
			lock (this.SyncKnight)
			{
				if (this.memcacheHeaderList.ContainsKey(folderid))
				{
					return this.memcacheHeaderList[folderid];
				}
			}

			// The file is read outside the lock, so two callers for the same uncached folder can
			// both read it; the list stored first is kept and handed to both.
			var data = this.cache.GetFile(string.Format(@"mailList_folder{0}.bin", folderid));
			var list = new List<Mail>();
			if (data != null)
			{
				using (var localStream = new MemoryStream(data))
				{
					var reader = new StreamBinaryReader(localStream);

					// Layout: version int 1, header count, then per header the fields in exactly
					// the order WriteMailHeaderLists writes them; both sides must change together.
					if (reader.ReadInt() == 1)
					{
						var count = reader.ReadInt();

						for (int i = 0; i < count; i++)
						{
							var header = new Mail
											{
												Id = reader.ReadStringNullable(),
												FolderId = reader.ReadStringNullable(),
												To_From = reader.ReadStringNullable(),
												From = reader.ReadStringNullable(),
												FromFull = reader.ReadStringNullable(),
												To = reader.ReadStringNullable(),
												CC = reader.ReadStringNullable(),
												ReplyAllTo = reader.ReadStringNullable(),
												ReplyTo = reader.ReadStringNullable(),
												Subject = reader.ReadStringNullable(),
												IsBodyInCache = reader.ReadBool(),
												Snippet = reader.ReadStringNullable(),
												Unread = reader.ReadIntNullable(),
												Flagged = reader.ReadIntNullable(),
												Attachfiles = reader.ReadIntNullable(),
												Priority = reader.ReadInt(),
												Reply = reader.ReadIntNullable(),
												Forward = reader.ReadIntNullable(),
												DateFull = reader.ReadLong()
											};
							list.Add(header);
						}
					}
				}
			}

			// A second check under the lock, in case another caller stored a list while the file
			// was being read.
			lock (this.SyncKnight)
			{
				if (this.memcacheHeaderList.ContainsKey(folderid))
				{
					return this.memcacheHeaderList[folderid];
				}

				this.memcacheHeaderList[folderid] = list;
			}

			return list;
		}

		/// <summary>
		/// Stores the list as the folder's in-memory copy and queues the folder; the file is
		/// written later, by the timer or by FlushMemoryCacheData.
		/// </summary>
		public void PutMailHeaderList(List<Mail> inCache, string folderid)
		{
			lock (this.SyncKnight)
			{
				this.memcacheHeaderList[folderid] = inCache;
				if (!this.writeFoldersList.Contains(folderid))
				{
					this.writeFoldersList.Add(folderid);
				}
			}

			if (this.writeTimer == null)
			{
				// Due after WriteDelay with an infinite period, so the timer fires once; the null
				// check runs outside the lock.
				this.writeTimer = new Timer(this.MailListWriteTimerCallback, null, WriteDelay, Timeout.Infinite);
			}
		}

		private void MailListWriteTimerCallback(object timer)
		{
			this.WriteMailHeaderLists();
		}

		/// <summary>
		/// Writes each queued folder's header list to its file and then disposes the timer; called
		/// by the timer and by FlushMemoryCacheData.
		/// </summary>
		public void WriteMailHeaderLists()
		{
			bool any;
			lock (this.SyncKnight)
			{
				any = this.writeFoldersList.Any();
			}

			// Each pass takes one queued folder and a copy of its list under the lock and unqueues
			// it, so a change made during the write queues it again and the loop writes it too.
			while (any)
			{
				string mailHeadersFolder;
				List<Mail> inCache;
				lock (this.SyncKnight)
				{
					mailHeadersFolder = this.writeFoldersList.First();
					if (!this.memcacheHeaderList.ContainsKey(mailHeadersFolder))
					{
						return;
					}

					// A copy is serialized so other threads can keep changing the cached list
					// while the file is written outside the lock.
					inCache = this.memcacheHeaderList[mailHeadersFolder].ToList();
					this.writeFoldersList.Remove(mailHeadersFolder);
				}
				// A failed write is dropped; the folder has already been unqueued, so it is
				// written again only after its next change.
				try
				{
					using (var localStream = new MemoryStream())
					{
						var writer = new StreamBinaryWriter(localStream);

						// The leading 1 is the format version that GetMailHeaderList checks before
						// reading.
						writer.Write(1);
						writer.Write(inCache.Count);

						foreach (var header in inCache)
						{
							writer.WriteNullable(header.Id);
							writer.WriteNullable(header.FolderId);
							writer.WriteNullable(header.To_From);
							writer.WriteNullable(header.From);
							writer.WriteNullable(header.FromFull);
							writer.WriteNullable(header.To);
							writer.WriteNullable(header.CC);
							writer.WriteNullable(header.ReplyAllTo);
							writer.WriteNullable(header.ReplyTo);
							writer.WriteNullable(header.Subject);
							writer.Write(header.IsBodyInCache);
							writer.WriteNullable(header.Snippet);
							writer.WriteNullable(header.Unread);
							writer.WriteNullable(header.Flagged);
							writer.WriteNullable(header.Attachfiles);
							writer.Write(header.Priority);
							writer.WriteNullable(header.Reply);
							writer.WriteNullable(header.Forward);
							writer.Write(header.DateFull);
						}

						var data = localStream.ToArray();
						this.cache.PutFile(data, string.Format(@"mailList_folder{0}.bin", mailHeadersFolder));
					}
				}
				catch (Exception)
				{
				}

				lock (this.SyncKnight)
				{
					any = this.writeFoldersList.Any();
				}
			}

			// Clearing the timer lets the next PutMailHeaderList schedule a fresh write.
			if (this.writeTimer != null)
			{
				this.writeTimer.Dispose();
				this.writeTimer = null;
			}
		}

		/// <summary>
		/// Reads one message's full copy from the mail subfolder; a missing file, a version other
		/// than 1 or any read failure yields null.
		/// </summary>
		public Mail GetMailFull(GetMailParameters parameters)
		{
			var data = this.cache.GetFile(string.Format(@"{0}.bin", parameters.MailId), MailFolder);
			if (data == null)
			{
				return null;
			}

			Mail mail = null;
			try
			{
				using (var localStream = new MemoryStream(data))
				{
					var reader = new StreamBinaryReader(localStream);
					// Field order must match SaveMailFull exactly, including the attachment block
					// that follows the message fields.
					if (reader.ReadInt() == 1)
					{
						mail = new Mail
						{
							Id = reader.ReadStringNullable(),
							Priority = reader.ReadInt(),
							Reply = reader.ReadIntNullable(),
							Forward = reader.ReadIntNullable(),
							MessageId = reader.ReadStringNullable(),
							FolderId = reader.ReadStringNullable(),
							Unread = reader.ReadIntNullable(),
							Flagged = reader.ReadIntNullable(),
							DateFull = reader.ReadLong(),
							To_From = reader.ReadStringNullable(),
							From = reader.ReadStringNullable(),
							FromFull = reader.ReadStringNullable(),
							To = reader.ReadStringNullable(),
							CC = reader.ReadStringNullable(),
							ReplyAllTo = reader.ReadStringNullable(),
							ReplyTo = reader.ReadStringNullable(),
							Subject = reader.ReadStringNullable(),
							SubjectRe = reader.ReadStringNullable(),
							SubjectFwd = reader.ReadStringNullable(),
							Let_Body = reader.ReadStringNullable(),
							Let_Body_Converted = reader.ReadStringNullable(),
							Let_Body_Re_Plain = reader.ReadStringNullable(),
							Let_Body_Fw_Plain = reader.ReadStringNullable(),
							Snippet = reader.ReadStringNullable(),
							AttachmentHost = reader.ReadStringNullable(),
							Attachfiles_Items = reader.ReadInt(),
							Attachfiles = reader.ReadIntNullable(),
							Has_Html_Part = reader.ReadIntNullable(),
							IsBigHTMLBody = reader.ReadBool()
						};
						var attachCount = reader.ReadInt();
						// With no attachments, Attachments stays as the new Mail leaves it rather
						// than becoming an empty list.
						if (attachCount > 0)
						{
							mail.Attachments = new List<Attach>();
							for (int i = 0; i < attachCount; i++)
							{
								var attach = new Attach
											{
												PartID = reader.ReadStringNullable(),
												FileId = reader.ReadStringNullable(),
												FileName = reader.ReadStringNullable(),
												FileNameShow = reader.ReadStringNullable(),
												ContentType = reader.ReadStringNullable(),
												FileSize = reader.ReadInt(),
												Subject = reader.ReadStringNullable(),
												IsTNEF = reader.ReadIntNullable(),
												TNEFID = reader.ReadIntNullable(),
												IsNeedUploadFwd = reader.ReadBool(),
												IsNeedDeleteFwd = reader.ReadBool()
											};
								mail.Attachments.Add(attach);
							}
						}
					}
				}
			}
			catch
			{
				mail = null;
			}

			return mail;
		}

		/// <summary>
		/// Serializes the full message, versioned with 1, to a file named after its Id, replacing
		/// any earlier copy.
		/// </summary>
		public void SaveMailFull(Mail toSave, bool offlineDraft = false)
		{
			using (var localStream = new MemoryStream())
			{
				var writer = new StreamBinaryWriter(localStream);
				writer.Write(1);
				writer.WriteNullable(toSave.Id);
				writer.Write(toSave.Priority);
				writer.WriteNullable(toSave.Reply);
				writer.WriteNullable(toSave.Forward);
				writer.WriteNullable(toSave.MessageId);
				writer.WriteNullable(toSave.FolderId);
				writer.WriteNullable(toSave.Unread);
				writer.WriteNullable(toSave.Flagged);
				writer.Write(toSave.DateFull);
				writer.WriteNullable(toSave.To_From);
				writer.WriteNullable(toSave.From);
				writer.WriteNullable(toSave.FromFull);
				writer.WriteNullable(toSave.To);
				writer.WriteNullable(toSave.CC);
				writer.WriteNullable(toSave.ReplyAllTo);
				writer.WriteNullable(toSave.ReplyTo);
				writer.WriteNullable(toSave.Subject);
				writer.WriteNullable(toSave.SubjectRe);
				writer.WriteNullable(toSave.SubjectFwd);
				writer.WriteNullable(toSave.Let_Body);
				writer.WriteNullable(toSave.Let_Body_Converted);
				writer.WriteNullable(toSave.Let_Body_Re_Plain);
				writer.WriteNullable(toSave.Let_Body_Fw_Plain);
				writer.WriteNullable(toSave.Snippet);
				writer.WriteNullable(toSave.AttachmentHost);
				writer.Write(toSave.Attachfiles_Items);
				writer.WriteNullable(toSave.Attachfiles);
				writer.WriteNullable(toSave.Has_Html_Part);
				writer.Write(toSave.IsBigHTMLBody);
				// A null attachment list is written as count 0, which GetMailFull reads back
				// without creating a list.
				if (toSave.Attachments == null)
				{
					writer.Write(0);
				}
				else
				{
					writer.Write(toSave.Attachments.Count);
					foreach (var attach in toSave.Attachments)
					{
						// For an offline draft each attachment gets a new GUID PartID and its data
						// is stored through SaveFile before the PartID is written, so the saved
						// message points at the stored data; the caller's Attach objects are
						// changed.
						if (offlineDraft)
						{
							attach.PartID = Guid.NewGuid().ToString();
							this.SaveFile(attach);
						}

						writer.WriteNullable(attach.PartID);
						writer.WriteNullable(attach.FileId);
						writer.WriteNullable(attach.FileName);
						writer.WriteNullable(attach.FileNameShow);
						writer.WriteNullable(attach.ContentType);
						writer.Write(attach.FileSize);
						writer.WriteNullable(attach.Subject);
						writer.WriteNullable(attach.IsTNEF);
						writer.WriteNullable(attach.TNEFID);
						writer.Write(attach.IsNeedUploadFwd);
						writer.Write(attach.IsNeedDeleteFwd);
					}
				}

				var data = localStream.ToArray();
				this.cache.PutFile(data, string.Format(@"{0}.bin", toSave.Id), MailFolder);
			}
		}

		/// <summary>
		/// Удаление письма.
		/// </summary>
		/// <param name="mailToDelete">Удаляемое письмо.</param>
		public void DeleteMail(Mail mailToDelete)
		{
			// Removes the header from the cached list and queues the list, then deletes the
			// full-message file.
			List<Mail> inCache = this.GetMailHeaderList(mailToDelete.FolderId) ?? new List<Mail>();
			Mail header;
			lock (this.SyncKnight)
			{
				header = inCache.FirstOrDefault(x => x.Id == mailToDelete.Id);
				if (header != null)
				{
					inCache.Remove(header);
				}
			}

			this.PutMailHeaderList(inCache, mailToDelete.FolderId);

			// The offline-delete event receives the header found in the cached list, which is null
			// when that list did not contain it.
			if (mailToDelete.Id.Contains("offline"))
			{
				if (this.OnOfflineMailDelete != null)
				{
					this.OnOfflineMailDelete(header);
				}
			}

			this.cache.DeleteFile(string.Format(@"{0}.bin", mailToDelete.Id), subfolder: MailFolder);
		}

		/// <summary>
		/// Очистка папки корзины.
		/// </summary>
		public void ClearBinFolder()
		{
			// The headers are read before the list is emptied because their Ids name the body
			// files deleted below.
			var mails = this.GetMailHeaderList(Constants.FOLDER_BIN) ?? new List<Mail>();
			this.PutMailHeaderList(new List<Mail>(), Constants.FOLDER_BIN);
			foreach (var mail in mails)
			{
				this.cache.DeleteFile(string.Format(@"{0}.bin", mail.Id), subfolder: MailFolder);
			}
		}

		/// <summary>
		/// Removes items from the front until their total UsefulMemorySize is at most the limit.
		/// Example: sizes 30, 40, 50 with a limit of 100 total 120, so the 30 goes and 90 remains.
		/// </summary>
		private void AdjustListToUsefulMemory(List<Mail> list, int maxMemoryInBytes)
		{
			int listUsefulMemorySize = list.Sum(i => i.UsefulMemorySize);
			while (listUsefulMemorySize > maxMemoryInBytes)
			{
				listUsefulMemorySize -= list.First().UsefulMemorySize;
				list.Remove(list.First());
			}
		}

		/// <summary>
		/// Получение списка папок учётной записи.
		/// </summary>
		/// <returns>Перечисление папок</returns>
		public IEnumerable<Folder> GetFolderList()
		{
			return this.cache.GetMany<Folder>(FoldersList);
		}

		/// <summary>
		/// Сохранение списка папок учётной записи.
		/// </summary>
		/// <param name="toSave">Список папок</param>
		public void SaveFoldersList(IEnumerable<Folder> toSave)
		{
			this.cache.PutMany(toSave, FoldersList);
		}

		/// <summary>
		/// Обновление папки.
		/// </summary>
		/// <param name="folderToUpdate">
		/// Обновляемая папка. Папка, которая имеет идентификатор как обновляемой, будет заменена.
		/// </param>
		public void UpdateFolder(Folder folderToUpdate)
		{
			// The folder must already be in the cached list: First throws when no folder has the
			// same Id.
			var inCache = this.GetFolderList().ToList();

			var oldFolder = inCache.First(i => i.Id == folderToUpdate.Id);
			var index = inCache.IndexOf(oldFolder);
			inCache[index] = folderToUpdate;

			this.SaveFoldersList(inCache);
		}

		/// <summary>
		/// Обновление статуса блокировки папки.
		/// </summary>
		/// <param name="folderToUpdate">Обновляемая папка.</param>
		public void UpdateFolderLockStatus(Folder folderToUpdate)
		{
			// Changes only LockedStatus of the cached folder with the same Id; no stored list, an
			// unknown Id or any failure leaves the stored list as it was.
			try
			{
				var folders = this.GetFolderList();
				if (folders == null)
				{
					return;
				}

				var inCache = folders.ToList();

				var oldFolder = inCache.FirstOrDefault(i => i.Id == folderToUpdate.Id);
				if (oldFolder != null)
				{
					oldFolder.LockedStatus = folderToUpdate.LockedStatus;
					this.SaveFoldersList(inCache);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Получение списка контактов
		/// </summary>
		/// <returns>Список контактов</returns>
		public IEnumerable<Contact> GetContacts()
		{
			// A missing contact list is returned as an empty list, never null.
			var list = this.cache.GetMany<Contact>(ContactList);
			if (list == null)
			{
				list = new List<Contact>();
			}

			return list;
		}

		/// <summary>
		/// Сохранение контакта
		/// </summary>
		/// <param name="toSave">Контакт</param>
		public void SaveContacts(IEnumerable<Contact> toSave)
		{
			this.cache.PutMany(toSave, ContactList);
		}

		/// <summary>
		/// Получение списка вложений
		/// </summary>
		/// <returns>Список вложений</returns>
		public IEnumerable<Attach> GetAttachesList()
		{
			return this.cache.GetMany<Attach>(AttachList);
		}

		/// <summary>
		/// Сохранение списка вложений
		/// </summary>
		/// <param name="toSave">Список вложений</param>
		public void SaveAttachesList(IEnumerable<Attach> toSave)
		{
			this.cache.PutMany(toSave, AttachList);
		}

		/// <summary>
		/// Получение вложения
		/// </summary>
		/// <param name="attachToGet">Вложение</param>
		/// <returns>Файл вложения</returns>
		public Attach GetFile(Attach attachToGet)
		{
			var attaches = this.GetAttachesList();
			if (attaches == null)
			{
				return null;
			}

			// A TNEF part is matched on PartID and TNEFID, any other attachment on PartID alone;
			// the data key follows the same rule.
			var matchedAttach = attachToGet.IsTNEF != 1
									? attaches.FirstOrDefault(x => x.PartID == attachToGet.PartID)
									: attaches.FirstOrDefault(
										x =>
										x.PartID == attachToGet.PartID && x.TNEFID == attachToGet.TNEFID);
			if (matchedAttach == null)
			{
				return null;
			}

			// The data is loaded onto the matched list entry, not onto the argument.
			matchedAttach.Data = attachToGet.IsTNEF != 1
									? this.cache.GetFile(matchedAttach.PartID, AttachFolder)
									: this.cache.GetFile(matchedAttach.PartID + matchedAttach.TNEFID, AttachFolder);
			return matchedAttach;
		}

		/// <summary>
		/// Сохранение файла
		/// </summary>
		/// <param name="toSave">Вложение</param>
		public void SaveFile(Attach toSave)
		{
			// Evicts cached attachments to make room, then replaces any entry with the same PartID
			// and TNEFID, writes the data and saves the list.
			var list = this.GetAttachesList().ToList();

			this.GetFreeSpaceForAttach(list, toSave);

			var oldAttach = list.FirstOrDefault(x => x.PartID == toSave.PartID && x.TNEFID == toSave.TNEFID);
			if (oldAttach == null)
			{
				list.Add(toSave);
			}
			else
			{
				list.Remove(oldAttach);
				list.Add(toSave);
			}

			// C# concatenation treats a null TNEFID as empty, so a non-TNEF attachment's data key
			// is its PartID alone, which is the key GetFile reads.
			this.cache.PutFile(toSave.Data, toSave.PartID + toSave.TNEFID, AttachFolder);
			this.SaveAttachesList(list);
		}

		/// <summary>
		/// Удаление лишних кэшированных вложений для нового вложения
		/// </summary>
		/// <param name="list">Кэшированные вложенния</param>
		/// <param name="attach">Новое вложение</param>
		public void GetFreeSpaceForAttach(List<Attach> list, Attach attach)
		{
			int sumsize = list.Sum(a => a.FileSize);

			// Removes attachments from the front, the earliest appended, until the new size plus
			// the rest is below the limit. Example: a limit of 100, cached sizes 40 and 30 and a
			// new 50 give 120, so the 40 goes and 80 remains. A new attachment at or above the
			// limit empties the whole list.
			while (attach.FileSize + sumsize >= Constants.MAX_ATTACHMENTSCACHE_SIZE && list.Count > 0)
			{
				this.cache.DeleteFile(list.First().PartID + list.First().TNEFID, AttachFolder);
				sumsize -= list.First().FileSize;
				list.RemoveAt(0);
			}
		}

		private string GetAttachPreviewFileName(string partid)
		{
			// Semicolons in the part Id become underscores in the file name; the inline-image name
			// below follows the same rule.
			return string.Format("preview_{0}", partid.Replace(";", "_"));
		}

		public byte[] GetAttachPreview(string partid, string filename)
		{
			return this.cache.GetFile(this.GetAttachPreviewFileName(partid), AttachPreviewFolder);
		}

		public void SaveAttachPreview(string partid, byte[] data)
		{
			this.cache.PutFile(data, this.GetAttachPreviewFileName(partid), AttachPreviewFolder);
		}

		private string GetAttachInletterFileName(string partid)
		{
			return string.Format("inletter_{0}", partid.Replace(";", "_"));
		}

		public byte[] GetInletterImage(string partid)
		{
			return this.cache.GetFile(this.GetAttachInletterFileName(partid), InletterImagesFolder);
		}

		public void SaveInletterImage(string partid, byte[] data)
		{
			this.cache.PutFile(data, this.GetAttachInletterFileName(partid), InletterImagesFolder);
		}

		#region Кэширование аватарок

		/// <summary>
		/// Avatar files are named by the email address plus a .jpg extension; the isAccountAvatar
		/// flag is passed through to the store on each avatar call.
		/// </summary>
		private string GetAvatarFileName(string email)
		{
			return string.Format("{0}.jpg", email);
		}

		public byte[] GetAvatar(string email, bool isAccountAvatar)
		{
			return this.cache.GetAvatar(this.GetAvatarFileName(email), AvatarsFolder, isAccountAvatar);
		}

		public void SaveAvatar(string email, byte[] data, bool isAccountAvatar)
		{
			this.cache.SaveAvatar(data, this.GetAvatarFileName(email), AvatarsFolder, isAccountAvatar);
		}

		public DateTimeOffset? GetAvatarDate(string email, bool isAccountAvatar)
		{
			return this.cache.GetFileLastModified(this.GetAvatarFileName(email), AvatarsFolder, isAccountAvatar);
		}

		public DateTime? GetAvatarNextUpdate(string email, bool isAccountAvatar)
		{
			// Uses the in-memory metadata list when set, otherwise the stored avatarsdata list,
			// otherwise an empty one; the email must match exactly, case included.
			var list = (isAccountAvatar
						? this._metaAccountDataList
						: this._metaDataList) ??
							(this.cache.GetAvatarData<AvatarMetaData>("avatarsdata", AvatarsFolder, isAccountAvatar)
							 as List<AvatarMetaData> ?? new List<AvatarMetaData>());
			var avatarMetaData = list.FirstOrDefault(i => i.Email.Equals(email));
			if (avatarMetaData == null)
			{
				return null;
			}

			return avatarMetaData.NextUpdate;
		}

		public void SaveAvatarNextUpdate(string email, DateTime nextUpdate, bool isAccountAvatar)
		{
			// Updates the matching entry or adds a new one, then saves the whole metadata list
			// back to the store.
			var list = (isAccountAvatar
							? this._metaAccountDataList
							: this._metaDataList) ??
								(this.cache.GetAvatarData<AvatarMetaData>("avatarsdata", AvatarsFolder, isAccountAvatar)
								 as List<AvatarMetaData> ?? new List<AvatarMetaData>());

			var avatarMetaData = list.FirstOrDefault(i => i.Email.Equals(email));
			if (avatarMetaData != null)
			{
				avatarMetaData.NextUpdate = nextUpdate;
			}
			else
			{
				list.Add(new AvatarMetaData { Email = email, NextUpdate = nextUpdate });
			}

			this.cache.SaveAvatarData(list, "avatarsdata", AvatarsFolder, isAccountAvatar);
		}

		/// <summary>
		/// Deletes the account avatar image and its next-update entry, then saves the remaining
		/// metadata list.
		/// </summary>
		public void RemoveAccountAvatar(string email)
		{
			var avatarFile = this.GetAvatarFileName(email);
			this.cache.DeleteFile(avatarFile, AvatarsFolder, true);

			var list = this._metaAccountDataList ?? this.cache.GetAvatarData<AvatarMetaData>("avatarsdata", AvatarsFolder, true) as List<AvatarMetaData> ?? new List<AvatarMetaData>();

			var avatarMetaData = list.FirstOrDefault(i => i.Email.Equals(email));
			if (avatarMetaData != null)
			{
				list.Remove(avatarMetaData);
			}

			this.cache.SaveAvatarData(list, "avatarsdata", AvatarsFolder, true);
		}
		#endregion

		#region ChangeTimeStamps

		/// <summary>
		/// Folder Ids are matched ignoring case; a folder with no saved stamp returns 0.
		/// </summary>
		public long GetChangeTimeStamp(string folderId)
		{
			if (this._foldersCts == null)
			{
				this._foldersCts = this.cache.GetMany<FolderMetaData>(ChangeTimeStamp).ToList();
			}

			var foldersCt = this._foldersCts.FirstOrDefault(f => f.FolderId.Equals(folderId, StringComparison.OrdinalIgnoreCase));
			if (foldersCt == null)
			{
				return default(long);
			}

			return foldersCt.ChangeTimeStamp;
		}

		/// <summary>
		/// Updates the stamp or adds a new entry, then writes the whole stamp list back to the
		/// store.
		/// </summary>
		public void SaveChangeTimeStamp(string folderId, long changeTimeStamp)
		{
			if (this._foldersCts == null)
			{
				this._foldersCts = this.cache.GetMany<FolderMetaData>(ChangeTimeStamp).ToList();
			}

			var foldersCt = this._foldersCts.FirstOrDefault(f => f.FolderId.Equals(folderId, StringComparison.OrdinalIgnoreCase));
			if (foldersCt == null)
			{
				this._foldersCts.Add(new FolderMetaData { FolderId = folderId, ChangeTimeStamp = changeTimeStamp });
			}
			else
			{
				foldersCt.ChangeTimeStamp = changeTimeStamp;
			}

			this.cache.PutMany(this._foldersCts, ChangeTimeStamp);
		}
		#endregion

		/// <summary>
		/// Сохранение черновика
		/// </summary>
		/// <param name="mail">Письмо</param>
		/// <param name="sendtype">Тип отправки</param>
		public void SaveLocalDraft(Mail mail, SendType sendtype = SendType.None)
		{
			// A null mail clears the local draft: both its record and its attachment-data
			// subfolder are removed.
			if (mail != null)
			{
				var localdraft = new LocalDraft { SendType = sendtype, Mail = mail };
				this.cache.PutOne(localdraft, LocalDraft, false);
				if (mail.Attachments != null && mail.Attachments.Any())
				{
					foreach (var attach in mail.Attachments)
					{
						// Attachment data is stored under its file name, so attachments with the
						// same file name share one file.
						this.cache.PutFile(attach.Data, attach.FileName, LocalDraft);
					}
				}
			}
			else
			{
				this.cache.RemoveOne(LocalDraft, false);
				this.cache.DeleteFolder(LocalDraft);
			}
		}

		/// <summary>
		/// Получение локального черновика
		/// </summary>
		/// <returns>Локальный черновик</returns>
		public LocalDraft GetLocalDraft()
		{
			var localdraft = this.cache.GetOne<LocalDraft>(LocalDraft, false);
			// Attachment data is reloaded by file name; for any send type other than ServerDraft,
			// attachments whose data was not found are removed from the draft.
			if (localdraft != null && localdraft.Mail.Attachments != null && localdraft.Mail.Attachments.Any())
			{
				foreach (var attach in localdraft.Mail.Attachments)
				{
					attach.Data = this.cache.GetFile(attach.FileName, LocalDraft);
				}

				if (localdraft.SendType != SendType.ServerDraft)
				{
					localdraft.Mail.Attachments.Where(a => a.Data == null).ToList().Each(a => localdraft.Mail.Attachments.Remove(a));
				}
			}

			return localdraft;
		}

		/// <summary>
		/// Сохранение значания счётчика на тайле
		/// </summary>
		/// <param name="value">Значение счётчика</param>
		public void SaveTileCounter(int value)
		{
			// Stored as a boxed int through the object overload; GetTileCounter unboxes it with
			// the same type.
			this.cache.PutOne<object>(value, TileCounter, false);
		}

		/// <summary>
		/// Получение значания счётчика на тайле
		/// </summary>
		/// <returns>Значение счётчика</returns>
		public int GetTileCounter()
		{
			// A missing counter reads as 0.
			return (int?)this.cache.GetOne<object>(TileCounter, false) ?? 0;
		}
	}
}
