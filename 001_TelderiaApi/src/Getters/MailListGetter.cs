/*
 * Loads one page of mail headers and the folder list for a folder, from cache, server or both
 * according to parameters.Source. With Both, the callback fires twice: first with FromCache data,
 * then with the server or NoNetwork result. The server's JSON array is mapped into Mail and Folder
 * objects and handed to the caller at once. Meanwhile a thread-pool work item merges cached
 * snippets, saves headers and folders, and then sets CacheSaveDoneEvent. A locked-folder reply
 * instead yields a single locked folder and no mails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Api.Service;
using Telderia.Model;
using Newtonsoft.Json.Linq;
using Toolkit.Linq;

namespace Telderia.Api.Getters
{
	public class MailListGetter
	{
		private readonly CacheHandler _cacheHandler;

		public MailListGetter(CacheHandler cacheHandler)
		{
			_cacheHandler = cacheHandler;
		}

		/// <summary>
		/// Builds the FromCache result straight from the cache; tokens and counts stay at their
		/// defaults.
		/// </summary>
		private void ReturnMailListFromCache(Action<CallbackResult<MailListCallback>> mailsCallback, GetMailListParameters parameters)
		{
			mailsCallback.Invoke(
				new CallbackResult<MailListCallback>{
					Result = CallbackResults.FromCache,
					ResultObject = new MailListCallback
					{
						Mails = _cacheHandler.GetMailHeaderList(parameters),
						Folders = _cacheHandler.GetFolderList().ToList(),
						Parameters = parameters
					}
				});
		}

		public void GetMailHeaderListAsync(RequestContext context, GetMailListParameters parameters, Action<CallbackResult<MailListCallback>> mailsCallback)
		{
			// CacheOnly and Both get the cached list first; only ServerOnly skips it, and only
			// CacheOnly stops here.
			if (parameters.Source != DataSource.ServerOnly)
			{
				ReturnMailListFromCache(mailsCallback, parameters);
			}

			if (parameters.Source == DataSource.CacheOnly)
				return;

			if (!NetworkHelper.IsNetworkAvailable)
			{
				mailsCallback.Invoke(new CallbackResult<MailListCallback> { Result = CallbackResults.NoNetwork });
				return;
			}

			// noF and noMsg are inverted flags: UpdateFlds true sends noF=N and false sends Y, and
			// noMsg follows UpdateMsgs the same way; the page size comes from Constants.
			var requestUrl = string.Format("/cgi-bin/checknew?force=1&folder={0}&page={1}&count={2}&noF={3}&noMsg={4}&sortby=D",
				parameters.Folder.Id, parameters.Page, Constants.PAGE_ITEMS_COUNT, parameters.UpdateFlds ? "N" : "Y", parameters.UpdateMsgs ? "N" : "Y");

			var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.MailList, context, requestUrl, parameters.Tokens.CookieToken);
			client.ProcessUploadStringAsync("POST", null,
				(response) =>
				{
					var apiResult = new CallbackResult<MailListCallback> {Result = response.Result};
					if (apiResult.Result == CallbackResults.Successful)
					{
						var newApiResult = new MailListCallback();

						// Handed to the caller and set only after the background cache save
						// finishes. The locked-folder branch saves nothing in the background and
						// sets it at once.
						var cacheSaveDoneEvent = new System.Threading.AutoResetEvent(false);

						var jsonReply = response.ResultObject as Newtonsoft.Json.Linq.JArray;

						// Element 1 carries the status; any value other than AccessDenied is
						// treated as a normal listing.
						if (jsonReply[1].Value<string>() != "AccessDenied")
						{
							// Element 7 is the unread total, and the last element is the sign
							// tokens whatever the array's length.
							newApiResult.TotalUnread = jsonReply[7].Value<int>();
							newApiResult.Tokens =
								jsonReply[jsonReply.Count - 1].ToObject<SignTokens>();
							// Each row of element 9 becomes a Mail by fixed positions. Text fields
							// are URL-decoded and then HTML-decoded, e.g. %26amp%3B becomes &amp;
							// and then &. To_From also loses the quotes at both of its ends.
							newApiResult.Mails =
								jsonReply[9].Cast<Newtonsoft.Json.Linq.JArray>()
									.Select(x => new Mail
									{
										Id = x[0].Value<string>(),
										Unread = x[1].Value<int>(),
										Priority = x[2].Value<int>(),
										Reply = x[3].Value<int>(),
										Forward = x[4].Value<int>(),
										Attachfiles = x[6].Value<int>(),
										Subject = System.Net.HttpUtility.HtmlDecode(System.Net.HttpUtility.UrlDecode(x[9].Value<string>())),
										DateFull = x[10].Value<long>(),
										To_From = System.Net.HttpUtility.HtmlDecode(System.Net.HttpUtility.UrlDecode(x[7].Value<string>())).Trim('"'),
										From = System.Net.HttpUtility.HtmlDecode(System.Net.HttpUtility.UrlDecode(x[19].Value<string>())),
										FromFull = System.Net.HttpUtility.HtmlDecode(System.Net.HttpUtility.UrlDecode(x[20].Value<string>())),
										To = System.Net.HttpUtility.HtmlDecode(System.Net.HttpUtility.UrlDecode(x[22].Value<string>())),
										CC = System.Net.HttpUtility.HtmlDecode(System.Net.HttpUtility.UrlDecode(x[23].Value<string>())),
										Flagged = x[15].Value<int>(),
										FolderId = x[16].Value<string>()
									})
									.ToList();
							// Rows of element 8 become folders, dropping any whose Id equals
							// FOLDER_AGENT.
							newApiResult.Folders =
								jsonReply[8].Cast<Newtonsoft.Json.Linq.JArray>()
									.Select(x => new Folder
									{
										Id = x[0].Value<string>(),
										Name = System.Net.HttpUtility.HtmlDecode(System.Net.HttpUtility.UrlDecode(x[1].Value<string>())),
										UnreadCount = x[2].Value<int>(),
										NumberMails = x[3].Value<int>(),
										Locked = x[4].Value<int>()
									}).Where(x => x.Id != Constants.FOLDER_AGENT).ToList();

							// Runs on a pool thread, possibly after the caller already has the
							// lists. It works on the same Mail objects, so the snippets it copies
							// also appear on the caller's objects.
							System.Threading.ThreadPool.QueueUserWorkItem((x) =>
							{
								if (parameters.UpdateMsgs)
								{
									// Загрузка сниппетов из кэша, чтобы не ждать загрузки их от сервера.
									var chachedList = _cacheHandler.GetMailHeaderList(parameters);

									if (chachedList != null && chachedList.Count > 0)
									{
										// Each new header takes the snippet of the first cached
										// header with the same Id; headers absent from the cache
										// keep their unset snippet.
										newApiResult.Mails.Each(a =>
																{
																	var cachedMail = chachedList.FirstOrDefault(cm => cm.Id == a.Id);

																	if (cachedMail != null)
																	{
																		a.Snippet = cachedMail.Snippet;
																	}
																});
									}

									_cacheHandler.SaveMailHeaderList(newApiResult.Mails, parameters);
								}

								// Folders are saved only when UpdateFlds is set, matching the noF
								// flag sent in the request.
								if (parameters.UpdateFlds)
								{
									_cacheHandler.SaveFoldersList(newApiResult.Folders);
								}

								cacheSaveDoneEvent.Set();
							});
						}
						else
						{
							// Мы не вошли в папку, к которой нужно обратиться
							Newtonsoft.Json.Linq.JArray folderInfo = (Newtonsoft.Json.Linq.JArray)jsonReply[2];

							// Tokens and TotalUnread stay at their defaults on this path, and the
							// folder list holds only the locked folder.
							newApiResult.Mails = new List<Mail>();
							newApiResult.Folders = new List<Folder>();

							Folder locked_folder = new Folder()
							{
								Id = folderInfo[1].Value<string>(),
								LockedStatus = FolderLockStatus.Locked,
								Name = String.Empty
							};
							newApiResult.Folders.Add(locked_folder);
							// The cache receives the folder while its Name is still empty; the
							// name from parameters is set only after this call.
							_cacheHandler.UpdateFolderLockStatus(locked_folder);
							// Обновить название папки
							newApiResult.Folders.First().Name = parameters.Folder.Name;
							// The requested folder is locked; when it opens, it keeps its own status.
							parameters.Folder.LockedStatus = locked_folder.LockedStatus;
							cacheSaveDoneEvent.Set();
						}

						// The same parameters object is returned, carrying any LockedStatus set
						// above.
						newApiResult.Parameters = parameters;
						newApiResult.CacheSaveDoneEvent = cacheSaveDoneEvent;

						apiResult.ResultObject = newApiResult;
					}

					// Non-successful transport results arrive here with no ResultObject.
					mailsCallback.Invoke(apiResult);
				}, TypeResults.Json);
		}
	}
}
