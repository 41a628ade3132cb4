/*
 * Pairs a folder id with the timestamp of its last recorded change.
 */
namespace Telderia.Model
{
    public class FolderMetaData
    {
        public string FolderId { get; set; }
        public long ChangeTimeStamp { get; set; }
    }
}
