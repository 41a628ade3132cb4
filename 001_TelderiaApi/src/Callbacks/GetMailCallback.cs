/*
 * Result of a mail fetch. MailGetter fills all three members from the server, but sets only Mail
 * when it serves the mail from cache.
 */
using Telderia.Model;

namespace Telderia.Api.Callbacks
{
	public class GetMailCallback
	{
		public SignTokens Tokens { get; set; }
		public Mail Mail { get; set; }
		public Mail MailHeader { get; set; }
	}
}
