namespace Telderia.Model
{
    /// <summary>
    /// How a message is composed and sent. Stored by name in local drafts.
    /// </summary>
    public enum SendType
    {
        None,
        New,
        Reply,
        ReplyAll,
        Forward,
        ForwardAttach,
        Draft,
        Edit,
        ServerDraft
    }
}
