namespace Telderia.Model
{
    /// <summary>
    /// Locked: the folder needs its password; Unlocked: the password was accepted this session.
    /// </summary>
    public enum FolderLockStatus
    {
        None,
        Locked,
        Unlocked
    }
}
