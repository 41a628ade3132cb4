using System;
using System.Runtime.Serialization;

namespace Telderia.Model
{
    /// <summary>
    /// One signed-in mailbox: login, password (the refresh token for OAuth accounts), session tokens,
    /// provider, session state, unread badge and last address book refresh. Equal by Account.
    /// </summary>
    [DataContract]
    public class AccountInfo
    {
        [DataMember]
        public string Account { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public Tokens Tokens { get; set; }
        [DataMember]
        public int UnreadCounter { get; set; }
        [DataMember]
        public AccountProviderType AccountAccountProviderType { get; set; }
        [DataMember]
        public AccountStatus AccountStatus { get; set; }
        [DataMember]
        public DateTime LastABUpdate { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as AccountInfo;
            return other != null && Equals(other.Account, this.Account);
        }

        public override int GetHashCode()
        {
            return this.Account != null ? this.Account.GetHashCode() : 0;
        }
    }
}
