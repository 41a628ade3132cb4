using System.Collections.Generic;
using Telderia.Model;
using Telderia.UI.ViewModel;

namespace Telderia.UI.Model
{
    /// <summary>
    /// What the compose page is opened for: the kind of message and the mail it answers, forwards
    /// or edits (null for a new message without a prefilled recipient).
    /// </summary>
    public class ToSendMailInfoKeeper
    {
        public SendType Action { get; set; }
        public MailViewModel ActedMail { get; set; }
    }

    /// <summary>
    /// The list the read page pages through, its folder and the message to show first.
    /// </summary>
    public class ToReadMailHeaderInfoKeeper
    {
        public List<Mail> Mails { get; set; }
        public Folder SelectedFolder { get; set; }
        public string SelectedMailId { get; set; }
    }
}
