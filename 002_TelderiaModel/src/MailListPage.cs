/*
 * Identifies one page of a folder's mail list by time range and index.
 */
namespace Telderia.Model
{
    public class MailListPage
    {
        public string FolderId { get; set; }
        public long MinTime { get; set; }
        public long MaxTime { get; set; }
        public int Index { get; set; }
    }
}
