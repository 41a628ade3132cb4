/*
 * Search result payload: matched mail headers, the search parameters used, and the found count.
 */
using System.Collections.Generic;
using Telderia.Api.Parameters;
using Telderia.Model;

namespace Telderia.Api.Callbacks
{
	public class SearchCallback
	{
		public List<Mail> MailHeaders { get; set; }
		public SearchParameters Parameters { get; set; }
		public int NumberOfFound { get; set; }
	}
}
