/*
 * Sends mailbox changes for lists of messages to the web mail service as form-encoded POST
 * requests. The operations are moving messages between folders, deleting them through the bin
 * folder, emptying the bin, setting read and flag marks, reporting spam and undoing a spam mark.
 * Most operations have one overload for full message objects and one for plain ids, and both build
 * the same query string of repeated id pairs. Each request goes through a client from
 * WebClientFabric, and the move, mark and not-spam calls sign it with the move-message sign tokens
 * from the parameters. Except for clearing the bin, each reply is judged by UploadStringCompleted
 * before the caller's callback runs.
 */
using System;
using System.Linq;
using System.Net;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Model;

namespace Telderia.Api.Handlers
{
    public class MailHandler
    {
        /// <summary>
        /// Every bin-related check and request compares against this one folder id, so moving to
        /// the bin, clearing it and permanent deletion all agree on the same folder.
        /// </summary>
        private const string BinFolderId = Constants.FOLDER_BIN;

        /// <summary>
        /// Deleting means moving to the bin, so this replaces ToFolder on the caller's parameters
        /// object, and a later reuse of that object also targets the bin. If FromFolderId is
        /// already the bin, MoveMailsAsync turns the move into a permanent removal.
        /// </summary>
        public void RemoveMailsAsync(RequestContext context, MoveMailsParameters parameters, Action<CallbackResult<bool>> moveCallback)
        {
            parameters.ToFolder = new Folder { Id = BinFolderId };
            MoveMailsAsync(context, parameters, moveCallback);
        }

        /// <summary>
        /// Does the same as the message overload, for callers that hold only ids.
        /// </summary>
        public void RemoveMailsAsync(RequestContext context, MoveMailHeadersParameters parameters, Action<CallbackResult<bool>> moveCallback)
        {
            parameters.ToFolder = new Folder { Id = BinFolderId };
            MoveMailsAsync(context, parameters, moveCallback);
        }

        /// <summary>
        /// Empties the bin in one request that carries no message ids, after setting the Referer
        /// header explicitly. Unlike the other operations, the reply is read as JSON. Success
        /// depends only on the transport result, and the body is not checked for the OK marker.
        /// </summary>
        public void ClearBinfolder(RequestContext context, Tokens tokens, Action<CallbackResult<bool>> callback)
        {
            var queryData = string.Format(@"ajax_call=1&func_name=clear_folder&folder={0}", BinFolderId);
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, @"/cgi-bin/clearfolder", tokens.CookieToken, tokens.SignTokens.Form_Sign_Movemsg, tokens.SignTokens.Form_Token_Movemsg, SignTokenType.Movemsg);

            var webHeaderCollection = new WebHeaderCollection();
            webHeaderCollection["Referer"] = @"https://web.service.example/cgi-bin/msglist?back=1";
            client.Headers = webHeaderCollection;
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                callback(new CallbackResult<bool>
                {
                    Result = response.Result,
                    ResultObject = response.Result == CallbackResults.Successful
                });

            }, TypeResults.Json);
        }

        /// <summary>
        /// Requires ToFolder, its Id and FromFolderId to be non-null, because Equals is called on
        /// them directly.
        /// </summary>
        public void MoveMailsAsync(RequestContext context, MoveMailsParameters parameters, Action<CallbackResult<bool>> moveCallback)
        {
            string toFolderId = parameters.ToFolder.Id;
            // The body starts with ajax_call=1 and adds one id pair per message in list order. For
            // example, ids 11 and 12 give ajax_call=1&id=11&id=12.
            string queryData = parameters.MovingMails.Aggregate("ajax_call=1", (x, y) => x + string.Format("&id={0}", y.Id));
            // When both the source and the target are the bin, the target folder becomes -1 and
            // the remove and confirm flags are added, so the messages are removed instead of
            // moved.
            if (parameters.ToFolder.Id.Equals(BinFolderId) && parameters.FromFolderId.Equals(BinFolderId))
            {
                toFolderId = "-1";
                queryData += @"&remove=1&confirm=on";
            }
            // The target folder goes in the address, and the ids go in the POST body.
            var apiAddress = string.Format(@"/cgi-bin/movemsg?move=1&ajaxmode=1&noredir=1&folder={0}", toFolderId);
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, apiAddress, parameters.Tokens.CookieToken, parameters.Tokens.SignTokens.Form_Sign_Movemsg, parameters.Tokens.SignTokens.Form_Token_Movemsg, SignTokenType.Movemsg);
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                UploadStringCompleted(response, moveCallback);

            }, TypeResults.String);
        }

        /// <summary>
        /// Twin of the method above for ids. The body and the bin rule are built the same way, but
        /// the ids come straight from MovingMailsId.
        /// </summary>
        public void MoveMailsAsync(RequestContext context, MoveMailHeadersParameters parameters, Action<CallbackResult<bool>> moveCallback)
        {
            string toFolderId = parameters.ToFolder.Id;
            string queryData = parameters.MovingMailsId.Aggregate("ajax_call=1", (x, y) => x + string.Format("&id={0}", y));
            if (parameters.ToFolder.Id.Equals(BinFolderId) && parameters.FromFolderId.Equals(BinFolderId))
            {
                toFolderId = "-1";
                queryData += @"&remove=1&confirm=on";
            }
            var apiAddress = string.Format(@"/cgi-bin/movemsg?move=1&ajaxmode=1&noredir=1&folder={0}", toFolderId);
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, apiAddress, parameters.Tokens.CookieToken, parameters.Tokens.SignTokens.Form_Sign_Movemsg, parameters.Tokens.SignTokens.Form_Token_Movemsg, SignTokenType.Movemsg);
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                UploadStringCompleted(response, moveCallback);

            }, TypeResults.String);
        }

        /// <summary>
        /// Each Mark wrapper writes a numeric mark code into parameters.Flag and then calls the
        /// shared worker. The code is 2 here, 1 for unread, 6 for flag and 7 for unflag, and it
        /// ends up in the markmessage query parameter.
        /// </summary>
        public void MarkMailReadAsync(RequestContext context, MarkMailsParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            parameters.Flag = 2;
            MarkMailAsync(context, parameters, onComplete);
        }

        public void MarkMailsReadAsync(RequestContext context, MarkMailHeadersParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            parameters.Flag = 2;
            MarkMailsAsync(context, parameters, onComplete);
        }

        public void MarkMailUnreadAsync(RequestContext context, MarkMailsParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            parameters.Flag = 1;
            MarkMailAsync(context, parameters, onComplete);
        }

        public void MarkMailsUnreadAsync(RequestContext context, MarkMailHeadersParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            parameters.Flag = 1;
            MarkMailsAsync(context, parameters, onComplete);
        }

        public void MarkMailFlagAsync(RequestContext context, MarkMailsParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            parameters.Flag = 6;
            MarkMailAsync(context, parameters, onComplete);
        }

        public void MarkMailFlagAsync(RequestContext context, MarkMailHeadersParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            parameters.Flag = 6;
            MarkMailsAsync(context, parameters, onComplete);
        }

        public void MarkMailUnflagAsync(RequestContext context, MarkMailsParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            parameters.Flag = 7;
            MarkMailAsync(context, parameters, onComplete);
        }

        public void MarkMailUnflagAsync(RequestContext context, MarkMailHeadersParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            parameters.Flag = 7;
            MarkMailsAsync(context, parameters, onComplete);
        }

        /// <summary>
        /// If Tokens or SignTokens is missing, the method returns before any request and onComplete
        /// is never called, so the caller gets no result at all.
        /// </summary>
        private void MarkMailAsync(RequestContext context, MarkMailsParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            if (parameters.Tokens == null || parameters.Tokens.SignTokens==null)
                return;

            var apiAddress = string.Format(@"/cgi-bin/movemsg?&mark=1&markmessage={0}&noredir=1", parameters.Flag);
            // The seed is empty, so the body is only id pairs with a leading ampersand and no
            // ajax_call. For example, ids 5 and 9 give &id=5&id=9.
            var queryData = parameters.MarkedMails.Aggregate("", (x, y) => x + string.Format("&id={0}", y.Id));
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, apiAddress, parameters.Tokens.CookieToken, parameters.Tokens.SignTokens.Form_Sign_Movemsg, parameters.Tokens.SignTokens.Form_Token_Movemsg, SignTokenType.Movemsg);
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                UploadStringCompleted(response, onComplete);
            }, TypeResults.String);
        }

        /// <summary>
        /// Twin of MarkMailAsync for ids, with the same early return and no callback when the
        /// tokens are absent.
        /// </summary>
        private void MarkMailsAsync(RequestContext context, MarkMailHeadersParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            if (parameters.Tokens == null || parameters.Tokens.SignTokens==null)
                return;

            var apiAddress = string.Format(@"/cgi-bin/movemsg?&mark=1&markmessage={0}&noredir=1", parameters.Flag);
            var queryData = parameters.MarkedMailsId.Aggregate("", (x, y) => x + string.Format("&id={0}", y));
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, apiAddress, parameters.Tokens.CookieToken, parameters.Tokens.SignTokens.Form_Sign_Movemsg, parameters.Tokens.SignTokens.Form_Token_Movemsg, SignTokenType.Movemsg);
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                UploadStringCompleted(response, onComplete);

            }, TypeResults.String);
        }

        /// <summary>
        /// Posts the ids to the spam-abuse endpoint with a fixed folder value in the address. The
        /// client gets the cookie token but empty sign and token strings and no sign-token type.
        /// Tokens must be set, because nothing here checks it.
        /// </summary>
        public void ReportAbuseAsync(RequestContext context, MarkMailsParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            var apiAddress = string.Format(@"/cgi-bin/spamabuse?spam=1&spamabuse=1&ajaxmode=1&noredir=1&folder=500002");
            var queryData = parameters.MarkedMails.Aggregate("", (x, y) => x + string.Format("&id={0}", y.Id));
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, apiAddress, parameters.Tokens.CookieToken, "", "");
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                UploadStringCompleted(response, onComplete);

            }, TypeResults.String);
        }



        /// <summary>
        /// Twin of the report above for ids, with the same unsigned client.
        /// </summary>
        public void ReportAbuseAsync(RequestContext context, MarkMailHeadersParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            var apiAddress = string.Format(@"/cgi-bin/spamabuse?spam=1&spamabuse=1&ajaxmode=1&noredir=1&folder=500002");
            var queryData = parameters.MarkedMailsId.Aggregate("", (x, y) => x + string.Format("&id={0}", y));
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, apiAddress, parameters.Tokens.CookieToken, "", "");
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                UploadStringCompleted(response, onComplete);

            }, TypeResults.String);
        }

        /// <summary>
        /// Sends the messages through the move-message endpoint with the nospam flag and folder 0,
        /// signed like an ordinary move. Tokens and SignTokens must both be non-null, because
        /// nothing here checks them.
        /// </summary>
        public void MarkMailNotSpam(RequestContext context, MarkMailsParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            var apiAddress = string.Format(@"/cgi-bin/movemsg?move=1&nospam=1&ajaxmode=1&noredir=1&folder=0");
            var queryData = parameters.MarkedMails.Aggregate("ajax_call=1", (x, y) => x + string.Format("&id={0}", y.Id));
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, apiAddress, parameters.Tokens.CookieToken, parameters.Tokens.SignTokens.Form_Sign_Movemsg, parameters.Tokens.SignTokens.Form_Token_Movemsg, SignTokenType.Movemsg);
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                UploadStringCompleted(response, onComplete);
            }, TypeResults.String);
        }

        /// <summary>
        /// Twin of the not-spam call above for ids.
        /// </summary>
        public void MarkMailNotSpam(RequestContext context, MarkMailHeadersParameters parameters, Action<CallbackResult<bool>> onComplete)
        {
            var apiAddress = string.Format(@"/cgi-bin/movemsg?move=1&nospam=1&ajaxmode=1&noredir=1&folder=0");
            var queryData = parameters.MarkedMailsId.Aggregate("ajax_call=1", (x, y) => x + string.Format("&id={0}", y));
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.UpdateFlagMove, context, apiAddress, parameters.Tokens.CookieToken, parameters.Tokens.SignTokens.Form_Sign_Movemsg, parameters.Tokens.SignTokens.Form_Token_Movemsg, SignTokenType.Movemsg);
            client.ProcessUploadStringAsync("POST", queryData, response =>
            {
                UploadStringCompleted(response, onComplete);
            }, TypeResults.String);
        }

        /// <summary>
        /// Success needs both a successful transport and the "AjaxResponse","OK" marker in the
        /// body. Otherwise ResultObject stays false, and a reply without the marker is Failed.
        /// </summary>
        private void UploadStringCompleted(CallbackResult<object> response, Action<CallbackResult<bool>> callback)
        {
            // A non-successful transport result is passed on unchanged with ResultObject false,
            // and only a successful one goes on to the body check.
            var callbackResult = new CallbackResult<bool> { Result = response.Result };
            if (callbackResult.Result == CallbackResults.Successful)
            {
                // A null or non-string body is treated as empty, so it counts as a missing marker
                // and does not throw.
                if ((response.ResultObject as string ?? string.Empty).Contains(@"""AjaxResponse"",""OK"""))
                    callbackResult.ResultObject = true;
                else
                    callbackResult.Result = CallbackResults.Failed;
            }

            callback(callbackResult);
        }
    }
}
