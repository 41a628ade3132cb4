/*
 * Holds search inputs, with paging starting at 1 and CachedId starting as an empty list rather
 * than null.
 */
using System.Collections.Generic;
using Telderia.Model;

namespace Telderia.Api.Parameters
{
    public class SearchParameters
    {
        public SearchParameters()
        {
            Page = 1;
            CachedId = new List<string>();
        }

        public Tokens Tokens { get; set; }

        //задает папку для информации о пути
        public Folder Folder { get; set; }

        public string Query { get; set; }

        public int Page { get; set; }

        public IEnumerable<string> CachedId { get; set; }
    }
}
