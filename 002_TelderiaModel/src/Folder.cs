namespace Telderia.Model
{
    /// <summary>
    /// Mail folder with its counters; Locked is the server's flag, LockedStatus what this session
    /// knows of its password. Equal by Id.
    /// </summary>
    public class Folder
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int UnreadCount { get; set; }
        public int NumberMails { get; set; }
        public int Locked { get; set; }
        public FolderLockStatus LockedStatus { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as Folder;
            return other != null && Equals(other.Id, this.Id);
        }

        public override int GetHashCode()
        {
            return this.Id != null ? this.Id.GetHashCode() : 0;
        }
    }
}
