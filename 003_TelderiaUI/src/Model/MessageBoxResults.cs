using Telderia.Model;

namespace Telderia.UI.Model
{
    /// <summary>
    /// Outcome of the folder password box: logged in, cancelled, or swiped on to the next mail.
    /// </summary>
    public class LoginMessageBoxResult
    {
        public bool LoggedIn { get; set; }
        public bool Cancel { get; set; }
        public bool GoNext { get; set; }
    }

    /// <summary>
    /// The answer picked in the reply box: Reply, ReplyAll or Forward.
    /// </summary>
    public class ReplyMessageBoxResult
    {
        public SendType Result { get; set; }
    }

    /// <summary>
    /// The choice made when leaving an unsent mail: keep it as a draft or delete it.
    /// </summary>
    public class DraftMessageBoxResult
    {
        public DraftMessageBoxResults Result { get; set; }
    }
}
