/*
 * Sends or saves a mail through a chain of asynchronous requests whose order depends on the
 * attachments and the kind of action. SendMailAsync picks the route: a plain form post, a
 * get_params fetch of the acted mail first, or an attachment upload first. The fetch can be
 * followed by server-side attachment deletions made one at a time. Every route ends in
 * SendMailAsyncWithoutAttaches, which posts the body and maps the JSON reply to the callback
 * result. The MessageId on parameters.Mail ties the steps together: it names the upload target and
 * is sent with the final post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;
using Newtonsoft.Json.Linq;
using Toolkit.Extensions;

namespace Telderia.Api.Senders
{
    public class MailSender
    {
        private const int BLOCK_SIZE = 4096;

        public void SendMailAsync(RequestContext context, SendMailParameters parameters, Action<CallbackResult<string>> sendMailCallback)
        {
            if (!NetworkHelper.IsNetworkAvailable)
            {
                sendMailCallback(new CallbackResult<string> { Result = CallbackResults.NoNetwork });
                return;
            }
            // A mail whose every attachment was removed still goes through the removals below.
            if ((parameters.Mail.Attachments == null || parameters.Mail.Attachments.Count == 0)
                && (parameters.IndexesAttachToRemove == null || parameters.IndexesAttachToRemove.Count == 0))
            {
                SendMailAsyncWithoutAttaches(context, parameters, sendMailCallback);
                return;
            }
            // Draft, forward and edit with attachments or removals first fetch the acted mail's
            // parameters, taking its MessageId and attachment list; other actions go straight to
            // the upload.
            if (parameters.Action == SendType.Draft 
                || parameters.Action == SendType.Forward
                || parameters.Action == SendType.Edit)
            {
                GetParamsMailWithAttachesAsync(context, parameters, sendMailCallback);
                return;
            }
            SendMailWithAttaches(context, parameters, sendMailCallback);
        }

        private void SendMailWithAttaches(RequestContext context, SendMailParameters parameters, Action<CallbackResult<string>> sendMailCallback)
        {

            // Without a message id, one is chosen before the upload. A draft saved again from the
            // drafts folder reuses the acted mail's id, and anything else gets the first 9
            // characters of a new GUID in "N" form, which is a 32-digit hex string.
            if (parameters.Mail.MessageId.IsEmpty())
            {
                if (parameters.Action == SendType.Draft && parameters.ActedMail != null && parameters.ActedMail.FolderId == Constants.FOLDER_DRAFT)
                {
                    parameters.Mail.MessageId = parameters.ActedMail.Id;
                }
                else
                {
                    parameters.Mail.MessageId = Guid.NewGuid().ToString("N").Substring(0, 9);
                }
            }
            var url = string.Format("/cgi-bin/sentmsg?ajax_upload=1&dataType=script&message={0}&ajax_call=1&func_name=upload", parameters.Mail.MessageId);
            var webClient = WebClientFabric.GetWebClient(WebClientFabric.RequestType.SendMail, context, url,
                                         parameters.Tokens.CookieToken,
                                         parameters.Tokens.SignTokens.Form_Sign_Sentmsg,
                                         parameters.Tokens.SignTokens.Form_Token_Sentmsg, SignTokenType.Sentmsg);
            MultipartFormData multipartFromData = new MultipartFormData();
            int i = 0;

            // The counter rises for every attachment, uploaded or not, so a part's name keeps its
            // 1-based position: if only the third attachment needs upload, its part is Attach3.
            // Every part is labelled image/jpeg whatever the file.
            foreach (var item in parameters.Mail.Attachments)
            {
                i++;
                if (item.IsNeedUploadFwd)
                {
                    multipartFromData.Add(new MultipartFormDataItem()
                    {
                        Name = "Attach" + i,                        
                        Data = item.Data,
                        ContentType = "image/jpeg",
                        FileName = item.FileName
                    });
                }
            }

            webClient.ContentType = "multipart/form-data; boundary=" + multipartFromData.Boundary;
            byte[] byteResult;
            // The whole multipart body is copied into one byte array by a single Read call sized
            // by the stream length, and the stream is disposed before the request is sent.
            using (var multipartFromDataItems = multipartFromData.GetStream())
            {
                byteResult = new byte[multipartFromDataItems.Length];
                multipartFromDataItems.Read(byteResult, 0, byteResult.Length);
            }

            // The message is sent only after the upload succeeded; a failed upload ends the send
            // with its result.
            webClient.ProcessUploadStringAsync("POST", byteResult, response =>
            {
                if (response.Result != CallbackResults.Successful)
                {
                    sendMailCallback.Invoke(new CallbackResult<string> { Result = response.Result });
                    return;
                }
                SendMailAsyncWithoutAttaches(context, parameters, sendMailCallback);
            }, TypeResults.String);
        }

        private void SendMailAsyncWithoutAttaches(RequestContext context, SendMailParameters parameters, Action<CallbackResult<string>> sendMailCallback)
        {
            // For drafts the func_name value carries an extra parameter, so the url ends in
            // func_name=message_to_draft&draft=1&send=1; any other action gives
            // func_name=send&send=1.
            var url = string.Format("/cgi-bin/sentmsg?ajax_call=1&func_name={0}&send=1",
                                    parameters.Action == SendType.Draft ? "message_to_draft&draft=1" : "send");
            // Reply, ReplyAll, Forward and Edit need ActedMail to be set, since its Id is read
            // directly; each appended part ends with '&'.
            if (parameters.Action == SendType.Reply || parameters.Action == SendType.ReplyAll)
            {
                url = url + "&re_msg=" + parameters.ActedMail.Id + "&";
            }
            if (parameters.Action == SendType.Forward)
            {
                url = url + "&fwd_msg=" + parameters.ActedMail.Id + "&";
            }
            if (parameters.Action == SendType.Edit)
            {
                url = url + "&draft_msg=" + parameters.ActedMail.Id + "&";
            }
            // A draft saved from the drafts folder points at that draft through draft_msg; the
            // same condition chose the reused MessageId in SendMailWithAttaches.
            if (parameters.Action == SendType.Draft && parameters.ActedMail != null && parameters.ActedMail.FolderId == Constants.FOLDER_DRAFT)
            {
                url = url + "&draft_msg=" + parameters.ActedMail.Id + "&";
            }

            // Each field is URL-encoded into a form body; when a message id exists it is put in
            // front, e.g. &message=abc&Body=...&Subject=...
            var queryData = string.Format("&Body={0}&Subject={1}&To={2}&CC={3}",
                                  HttpUtility.UrlEncode(parameters.Mail.Body),
                                  HttpUtility.UrlEncode(parameters.Mail.Subject),
                                  HttpUtility.UrlEncode(parameters.Mail.To),
                                  HttpUtility.UrlEncode(parameters.Mail.CC));

            if (parameters.Mail.IsHiPriority)
            {
                queryData += "&Priority=1";
            }
			
            if(!string.IsNullOrEmpty(parameters.Mail.MessageId))
            {
				queryData = "&message=" + parameters.Mail.MessageId + queryData;
			}

            WebClientFabric.GetWebClient(WebClientFabric.RequestType.SendMail, context, url,
                                         parameters.Tokens.CookieToken,
                                         parameters.Tokens.SignTokens.Form_Sign_Sentmsg,
                                         parameters.Tokens.SignTokens.Form_Token_Sentmsg, SignTokenType.Sentmsg)
                                         .ProcessUploadStringAsync("POST", queryData,
                                                                   response =>
                                                                       {
                                                                           var result = new CallbackResult<string>();
                                                                           var content = response.ResultObject as JArray;
                // The reply is read as a JSON array: item 1 is a status string that holds OK on
                // success, and item 2 is a MailSendResult. Any shorter or non-array reply ends as
                // Failed.
                if (content != null && content.Count > 2)
                                                                           {
                        var sendResult = content[2].ToObject<MailSendResult>();
                        var stringResult = content[1].ToString();
                        if (parameters.Action == SendType.Draft || parameters.Action == SendType.Edit)
                        {
                            // After a draft save or edit whose status holds OK, an acted mail id
                            // containing "offline" loses that text in place on
                            // parameters.ActedMail, e.g. "offline42" becomes "42".
                            if (response.Result != CallbackResults.Failed && stringResult.Contains(@"OK") && parameters.ActedMail != null && !parameters.ActedMail.Id.IsEmpty() && parameters.ActedMail.Id.Contains("offline"))
                            {
                                parameters.ActedMail.Id = parameters.ActedMail.Id.Replace("offline", "");
                                                                               }
                                                                           }

                                                                         // The transport result passes through unless it is
                                                                         // Successful. Then a non-blank server error gives
                                                                         // ServerError with the error text, and a status
                                                                         // without OK gives Failed. The OK check runs last,
                                                                         // so it overrides ServerError, while the error text
                                                                         // stays in ResultObject.
                                                                         result.Result = response.Result;
                                                                         if (response.Result == CallbackResults.Successful)
                                                                         {
                            if (!String.IsNullOrWhiteSpace(sendResult.Error))
                            {
                                result.Result = CallbackResults.ServerError;
                                result.ResultObject = sendResult.Error;
                            }

                            if (!stringResult.Contains(@"OK"))
                            {
                                result.Result = CallbackResults.Failed;
                            }
                        }
                                                                       }
                    else
                                                                       {
                        result.Result = CallbackResults.Failed;
                    }
                        
                                                                           sendMailCallback.Invoke(result);

                                    },
                                                                   TypeResults.Json);

        }

        /// <summary>
        /// Requests the acted mail's parameters by its id, or with an empty id when there is no
        /// acted mail; item 2 of the JSON reply is read as a Mail whose MessageId and Attachments
        /// drive the next step.
        /// </summary>
        private void GetParamsMailWithAttachesAsync(RequestContext context, SendMailParameters parameters, Action<CallbackResult<string>> sendMailCallback)
        {
            var uri = string.Format("/cgi-bin/sentmsg?ajax_call=1&func_name=get_params&jsb=1&first=1&drafts=&jsv=3&let_body_type=let_body_converted&id={0}",
                                    (parameters.ActedMail == null)
                                        ? string.Empty
                                        : parameters.ActedMail.Id);
            WebClientFabric.GetWebClient(WebClientFabric.RequestType.SendMail, context, uri,
                                         parameters.Tokens.CookieToken,
                                         parameters.Tokens.SignTokens.Form_Sign_Sentmsg,
                                         parameters.Tokens.SignTokens.Form_Token_Sentmsg, SignTokenType.Sentmsg)
                .ProcessUploadStringAsync("GET", string.Empty,
                                          response =>
                                              {
                                                  var content = response.ResultObject as JArray;
                                                  // A reply without the message at index 2 ends the
                                                  // send as failed.
                                                  if (content == null || content.Count < 3)
                                                  {
                                                      // A transport failure keeps its own result, e.g.
                                                      // NoNetwork; a Successful call with an unusable
                                                      // reply becomes Failed.
                                                      sendMailCallback.Invoke(new CallbackResult<string>() { Result = response.Result == CallbackResults.Successful ? CallbackResults.Failed : response.Result });
                                                      return;
                                                  }
                                                  var fwdMail = content[2].ToObject<Mail>();

                                                  // Removals run before any upload, and the flow
                                                  // continues from DeleteAttaches once its queue is
                                                  // drained.
                                                  if (parameters != null && parameters.IndexesAttachToRemove != null && parameters.IndexesAttachToRemove.Count !=0)
                                                  {
                                                      var indexesAttachQueue = new Queue<int>(parameters.IndexesAttachToRemove);
                                                          DeleteAttaches(context, indexesAttachQueue, fwdMail, parameters, sendMailCallback);
                                                      

                                                      return;
                                                  }
                                                  // Taking the fetched MessageId makes the upload and
                                                  // the final post target that message instead of a
                                                  // new GUID-based id.
                                                  parameters.Mail.MessageId = fwdMail.MessageId;

                                                  // Only attachments flagged IsNeedUploadFwd need an
                                                  // upload; if none is flagged, the mail is posted
                                                  // directly.
                                                  if (parameters.Mail.Attachments == null || parameters.Mail.Attachments.Count == 0 ||
                                                      !parameters.Mail.Attachments.Any(a => a.IsNeedUploadFwd))
                                                  {
                                                      SendMailAsyncWithoutAttaches(context, parameters, sendMailCallback);
                                                      return;
                                                  }
                                                  SendMailWithAttaches(context, parameters, sendMailCallback);
                                              },
                                          TypeResults.Json);
        }

        /// <summary>
        /// Deletes attachments of the fetched mail one request at a time in queue order, then sends
        /// the mail the same way GetParamsMailWithAttachesAsync would. Each index is a position in
        /// fwdMail.Attachments and must be in range, and the queue must be non-empty on entry. The
        /// delete response is not inspected, so the chain goes on whatever its result.
        /// </summary>
        private void DeleteAttaches(RequestContext context, Queue<int> IndexesAttachQueue, Mail fwdMail, SendMailParameters parameters, Action<CallbackResult<string>> sendMailCallback)
        {
            var index = IndexesAttachQueue.Dequeue();
            var attach = fwdMail.Attachments[index];
            // %22 is a URL-encoded double quote, so data carries an array of the file id and
            // "message=<id>".
            var uri = string.Format("/cgi-bin/attach_upload2?ajax_call=1&func_name=cbHardDeleteFile&data=[%22{0}%22,%22message={1}%22]", attach.FileId, fwdMail.MessageId);
            WebClientFabric.GetWebClient(WebClientFabric.RequestType.DownloadAttach, context , uri,parameters.Tokens.CookieToken,"","",SignTokenType.Form).ProcessUploadStringAsync
                    ("POST", "ajax_call=1", response =>
            {
                    if (IndexesAttachQueue.Any())
                    {
                        DeleteAttaches(context, IndexesAttachQueue, fwdMail, parameters, sendMailCallback);
                }
                    else
                    {
                parameters.Mail.MessageId = fwdMail.MessageId;

                if (parameters.Mail.Attachments == null || parameters.Mail.Attachments.Count == 0 ||
                    !parameters.Mail.Attachments.Any(a => a.IsNeedUploadFwd))
                {
                    SendMailAsyncWithoutAttaches(context, parameters, sendMailCallback);
                }
                else
                {

                    SendMailWithAttaches(context, parameters, sendMailCallback);
                    }
                }
            }, TypeResults.Json);

        }
    }
}
