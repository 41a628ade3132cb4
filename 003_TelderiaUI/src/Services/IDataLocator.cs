/*
 * Mail data source contract. It fetches a folder's mail list through a callback, adds or removes
 * mail headers for a folder, or clears everything.
 */
using System;
using System.Collections.Generic;
using Telderia.Model;
using Telderia.Api.Network;
using Telderia.Api.Callbacks;
using Telderia.Api.Parameters;

namespace Telderia.UI.Services
{
    public interface IDataLocator
    {
        /// <summary>
        /// When the caller omits the context, it defaults to RequestContext.UiMessages.
        /// </summary>
        void GetMailListByFolderId(Action<Telderia.Api.Network.CallbackResult<Telderia.Api.Callbacks.MailListCallback>> callback, Telderia.Api.Parameters.GetMailListParameters parameters, Telderia.Api.Network.RequestContext context = Telderia.Api.Network.RequestContext.UiMessages);
        void Clear();
        void AddMailsToFolder(List<Mail> mailHeaders, Folder folder);
        void RemoveMailsFromFolder(List<Mail> mailHeaders, Folder folder);
    }
}
