/*
 * Search suggestion payload holding a raw AJAX query, raw response and parsed suggestions.
 */
using System.Collections.Generic;
using Telderia.Model;

namespace Telderia.Api.Callbacks
{
	public class SearchSuggestCallback
	{
		public string AJAXQuery { get; set; }
		public string AJAXResponse { get; set; }
		public List<SearchSuggest> Response { get; set; }
	}
}
