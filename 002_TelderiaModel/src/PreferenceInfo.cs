/*
 * Holds per-account settings: signature, notification switches and a daily notification window,
 * plus list display options that read true until set.
 */
using System;
using System.Runtime.Serialization;

namespace Telderia.Model
{
    [DataContract]
    public class PreferenceInfo
    {
        [DataMember]
        public string AccountName { get; set; }
        [DataMember]
        public string SignBody { get; set; }        
        [DataMember]
        public bool IsNotificationEnabled { get; set; }
        [DataMember]
        public bool IsDepersonalizeNotification { get; set; }
        [DataMember]
        public bool IsNotificationAllday { get; set; }
        [DataMember]
        public DateTime NotificationFrom { get; set; }
        [DataMember]
        public DateTime NotificationTill { get; set; }

        /// <summary>
        /// Mirrors NotificationFrom as a tick count; both forms are data members, so on
        /// deserialization whichever is applied later overwrites the other, with Kind coming back
        /// Unspecified.
        /// </summary>
        [DataMember]
        public long NotificationFromBin
        {
            get { return NotificationFrom.Ticks; }
            set { NotificationFrom = new DateTime(value); }
        }

        /// <summary>
        /// Same tick mirror for NotificationTill; setting 0 gives DateTime.MinValue.
        /// </summary>
        [DataMember]
        public long NotificationTillBin
        {
            get { return NotificationTill.Ticks; }
            set { NotificationTill = new DateTime(value); }
        }

        /// <summary>
        /// The getter substitutes true for an unset value, so null is never read back or
        /// serialized.
        /// </summary>
        [DataMember]
        public bool? MailListShowAvatars
        {
            get { return _mailListShowAvatars ?? true; }
            set { _mailListShowAvatars = value; }
        }

        [DataMember]
        public bool? MailListShowSnippets
        {
            get { return _mailListShowSnippets ?? true; }
            set { _mailListShowSnippets = value; }
        }

        private bool? _mailListShowAvatars;
        private bool? _mailListShowSnippets;
    }
}
