/*
 * Payload MailListGetter returns: mails, folders, tokens, parameters and unread count from the
 * server, or cached mails, folders and parameters; CacheSaveDoneEvent is set once background
 * caching ends.
 */
using System.Threading;
using Telderia.Api.Parameters;
using Telderia.Model;
using System.Collections.Generic;
using Toolkit;

namespace Telderia.Api.Callbacks
{
	public class MailListCallback
	{
		public SilentObservableCollection<Mail> MailHeaders { get; set; }
		public List<Folder> Folders { get; set; }
		public List<Mail> Mails { get; set; }
		public SignTokens Tokens { get; set; }
		public GetMailListParameters Parameters { get; set; }
		public int TotalUnread { get; set; }
		public int NumberOfFound { get; set; }
		public AutoResetEvent CacheSaveDoneEvent { get; set; }
	}
}
