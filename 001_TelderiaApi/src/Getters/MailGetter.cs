/*
 * Loads one full mail, serving it from the cache when that is allowed and a body is cached, and
 * otherwise from the server. A JSON reply is decoded into the full Mail, sign tokens and a reduced
 * header copy with a whitespace-collapsed snippet. The full mail and the header are written to the
 * cache before the callback runs. When the reply's third element is not an array, that element
 * alone becomes the Mail, with no decoding or caching. On each path the callback is invoked once.
 */
using System;
using System.Linq;
using System.Net;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Service;
using Telderia.Api.Parameters;
using Telderia.Model;
using Toolkit.Extensions;

namespace Telderia.Api.Getters
{
	public class MailGetter
	{
		private readonly CacheHandler _cacheHandler;

		public MailGetter(CacheHandler cacheHandler)
		{
			_cacheHandler = cacheHandler;
		}

		public void GetMailAsync(RequestContext context, GetMailParameters parameters, CacheParameters cacheParameters, Action<CallbackResult<GetMailCallback>> callback)
		{
			var apiResult = new CallbackResult<GetMailCallback>();

			// A cached entry counts only if it has a Body; a header-only entry falls through to
			// the network.
			if (!cacheParameters.IsAvoidCache)
			{
				var cachedMail = _cacheHandler.GetMailFull(parameters);

				if (cachedMail != null && cachedMail.Body != null)
				{
					apiResult.Result = CallbackResults.FromCache;
					apiResult.ResultObject = new GetMailCallback { Mail = cachedMail };
					callback.Invoke(apiResult);

					return;
				}
			}

			// Offline requests report NoNetwork before any web client is created.
			if (!NetworkHelper.IsNetworkAvailable)
			{
				apiResult.Result = CallbackResults.NoNetwork;
				callback.Invoke(apiResult);

				return;
			}

			var requestUrl = string.Format("/cgi-bin/readmsg?ajax_call=1&func_name=get_messages_by_id&no_banner=Y&id={0}&multi_msg_prev=0&multi_msg_past=0&let_body_type=let_body,let_body_fw_plain,let_body_re_plain,let_body_converted", parameters.MailId);

			var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.MailBody, context, requestUrl, parameters.Tokens.CookieToken);
			client.ProcessUploadStringAsync("GET", string.Empty,
				(response) =>
				{
					var newApiResult = new CallbackResult<GetMailCallback>();

					newApiResult.Result = response.Result;

					if (newApiResult.Result == CallbackResults.Successful)
					{
						var jsonObject = response.ResultObject as Newtonsoft.Json.Linq.JArray;

						// The third element of the reply decides the format: a non-array is read
						// directly as the Mail, while an array holds the message as its first
						// item.
						var firstLetter = jsonObject[2] as Newtonsoft.Json.Linq.JArray;
						
						if (firstLetter == null)
						{
							var mail = jsonObject[2].ToObject<Mail>();

							newApiResult.ResultObject = new GetMailCallback
															{
																Mail = mail
															};

							callback.Invoke(newApiResult);

							return;
						}

						// A "NoMSG" reply, a mail the server no longer has, is reported as Failed.
						if (firstLetter[0].ToString().Contains("\"NoMSG\": \"1\""))
						{
							newApiResult.Result = CallbackResults.Failed;
							callback.Invoke(newApiResult);
							return;
						}
						
						// Tokens and Mail are both read from the same first item of the array.
						var tokens = firstLetter[0].ToObject<SignTokens>();
						var mail_ = firstLetter[0].ToObject<Mail>();

						// In case of loading of a letter having some field in an another letter field etc
						mail_.To = HttpUtility.HtmlDecode(mail_.To);
						mail_.From = HttpUtility.HtmlDecode(mail_.From);
						mail_.FromFull = HttpUtility.HtmlDecode(mail_.FromFull);
						mail_.CC = HttpUtility.HtmlDecode(mail_.CC);
						mail_.ReplyTo = HttpUtility.HtmlDecode(mail_.ReplyTo);
						mail_.ReplyAllTo = HttpUtility.HtmlDecode(mail_.ReplyAllTo);
						mail_.Subject = HttpUtility.HtmlDecode(mail_.Subject);
						mail_.SubjectFwd = HttpUtility.HtmlDecode(mail_.SubjectFwd);
						mail_.SubjectRe = HttpUtility.HtmlDecode(mail_.SubjectRe);

						// Bodies over 100000 characters are flagged as big and get Has_Html_Part
						// cleared; e.g. a 150000-character body sets IsBigHTMLBody and
						// Has_Html_Part 0, while exactly 100000 characters does not.
						if (mail_.Let_Body.Length > 100000)
						{
							mail_.IsBigHTMLBody = true;
							mail_.Has_Html_Part = 0;
						}

						mail_.Let_Body_Converted = mail_.Let_Body_Converted.Trim();

						_cacheHandler.SaveMailFull(mail_, false);

						// The header copy carries only list-level fields. Its snippet is the first
						// 100 characters of the trimmed converted body, trimmed again; e.g. a
						// 250-character body yields characters 0 to 99, and a 40-character body is
						// used whole.
						var mailHeader = new Mail
							{
								Id = mail_.Id,
								FolderId = mail_.FolderId,
								IsBodyInCache = true,
								Snippet = (mail_.Let_Body_Converted.Length > 100 ? mail_.Let_Body_Converted.Substring(0, 100) : mail_.Let_Body_Converted).Trim(),
								Unread = mail_.Unread,
								Flagged = mail_.Flagged,
								Attachfiles = mail_.Attachfiles,
								DateFull = mail_.DateFull,
								Forward = mail_.Forward,
								Reply = mail_.Reply
							};

						mailHeader.Snippet = mailHeader.Snippet.Replace(new []{'\t', '\n', '\r', '\u2028'}, " ");
						mailHeader.Snippet = mailHeader.Snippet.Replace("\r\n", " ");
						// Repeats until no double space remains, so any run of spaces shrinks to
						// one; e.g. four spaces become two after one pass and one after the next.
						while (mailHeader.Snippet.IndexOf("  ", StringComparison.Ordinal) >=0)
							mailHeader.Snippet = mailHeader.Snippet.Replace("  ", " ");

						// At this call the header has no address or subject fields yet; those are
						// copied onto it afterwards, only for the result handed to the caller.
						_cacheHandler.UpdateMailHeaderIfBodyLoaded(mailHeader);

						mailHeader.To = mail_.To;
						mailHeader.From = mail_.From;
						mailHeader.FromFull = mail_.FromFull;
						mailHeader.CC = mail_.CC;
						mailHeader.ReplyTo = mail_.ReplyTo;
						mailHeader.ReplyAllTo = mail_.ReplyAllTo;
						mailHeader.Subject = mail_.Subject;
						// Sent and draft mails show the recipient; mails in other folders show a
						// nick taken from FromFull.
						if (mail_.FolderId == Constants.FOLDER_SEND || mail_.FolderId == Constants.FOLDER_DRAFT)
							mailHeader.To_From = mailHeader.To;
						else
							mailHeader.To_From = mailHeader.FromFull.ExtractNick(true);

						// Server priority 1 maps to 1, 5 to -1 and 3 to 0; any other value leaves
						// the header's Priority as it was initialised.
						switch (mail_.Priority)
						{
							case 1:
								mailHeader.Priority = 1;
								break;
							case 5:
								mailHeader.Priority = -1;
								break;
							case 3:
								mailHeader.Priority = 0;
								break;
						}

						newApiResult.Result = CallbackResults.Successful;

						newApiResult.ResultObject = new GetMailCallback
														{
															Mail = mail_,
															Tokens = tokens,
															MailHeader = mailHeader
														};
					}

					// Reached by the full decode path and by any non-successful transport result,
					// which carries no ResultObject.
					callback.Invoke(newApiResult);
				}, TypeResults.Json);
		}
	}
}
