/*
 * Two result payloads for list requests. One pairs folders with sign tokens. The other adds mails,
 * request parameters, unread and found counts, and an event for cache completion.
 */
using System.Threading;
using Telderia.Api.Parameters;
using Telderia.Model;
using System.Collections.Generic;

namespace Telderia.Api.Callbacks
{
	public class FoldersListCallback
	{
		public List<Folder> Folders { get; set; }
		public SignTokens SignTokens { get; set; }
	}

	public class ListCallback
	{
		public List<Folder> Folders { get; set; }
		public List<Mail> Mails { get; set; }
		public SignTokens Tokens { get; set; }
		public GetMailListParameters Parameters { get; set; }
		public int TotalUnread { get; set; }
		public int NumberOfFound { get; set; }
		public AutoResetEvent CacheSaveDoneEvent { get; set; }
	}
}
