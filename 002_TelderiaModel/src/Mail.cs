/*
 * Models one mail message as a data contract whose numeric flag fields (Unread, Flagged, Reply,
 * Forward, Has_Html_Part, Priority) are turned into boolean and enum views by computed properties.
 * Equality and hashing rest on Id alone. Body and DisplayToFromFull are not pure reads: the first
 * may rewrite Let_Body_Converted and the second caches its answer. PropertyChanged fires only when
 * a caller invokes NotifyPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Toolkit.Extensions;

namespace Telderia.Model
{
    [DataContract]
    public class Mail : MeasurableObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler to a local first so a subscriber removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Folder ids compared against FolderId in DisplayToFromFull to show the recipient side
        /// instead of the sender.
        /// </summary>
        private const string FOLDER_SEND = "500000";
        private const string FOLDER_DRAFT = "500001";

        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public int Priority { get; set; }
        [DataMember]
        public int? Reply { get; set; }
        [DataMember]
        public int? Forward { get; set; }
        [DataMember]
        public string MessageId { get; set; }
        [DataMember]
        public string FolderId { get; set; }
        [DataMember]
        public int? Unread { get; set; }
        [DataMember]
        public int? Flagged { get; set; }
        [DataMember]
        public long DateFull { get; set; }
        [DataMember]
        public string To_From { get; set; }
        [DataMember]
        public int? IsSecure { get; set; }
        
        private string _displayToFromFull;
        /// <summary>
        /// With a null FolderId it returns FromFull uncached; otherwise it picks To for the two
        /// folders above or FromFull for any other and caches it, so later changes to FolderId, To
        /// or FromFull are not reflected unless the cached value was null.
        /// </summary>
        public string DisplayToFromFull
        {
            get
            {
                if (this.FolderId == null)
                {
                    return this.FromFull;
                }

                return this._displayToFromFull ?? 
                       (this._displayToFromFull = this.FolderId.Equals(FOLDER_SEND) || this.FolderId.Equals(FOLDER_DRAFT)
                        ? this.To
                        : this.FromFull);
            }
        }

        [DataMember]
        public string From { get; set; }
        [DataMember]
        public string FromFull { get; set; }
        [DataMember]
        public string To { get; set; }
        [DataMember]
        public string CC { get; set; }
        [DataMember]
        public string ReplyAllTo { get; set; }
        [DataMember]
        public string ReplyTo { get; set; }
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string SubjectRe { get; set; }
        [DataMember]
        public string SubjectFwd { get; set; }
        [DataMember]
        public string Snippet { get; set; }
        [DataMember]
        public string Let_Body { get; set; }
        [DataMember]
        public string Let_Body_Converted { get; set; }
        [DataMember]
        public string Let_Body_Re_Plain { get; set; }
        [DataMember]
        public string Let_Body_Fw_Plain { get; set; }
        [DataMember]
        public string AttachmentHost { get; set; }
        [DataMember]
        public int Attachfiles_Items { get; set; }
        [DataMember]
        public int? Attachfiles { get; set; }
        [DataMember]
        public List<Attach> Attachments { get; set; }
        [DataMember]
        public int? Has_Html_Part { get; set; }
        [DataMember]
        public bool IsBodyInCache { get; set; }
        
        /// <summary>
        /// Only a Flagged value of exactly 1 counts; null or other values read false.
        /// </summary>
        public bool IsFlagged
        {
            get { return this.Flagged == 1; }
        }

        /// <summary>
        /// A null Attachfiles compares as not greater than zero, so it reads false.
        /// </summary>
        public bool IsWithAttaches
        {
            get { return this.Attachfiles > 0; }
        }

        /// <summary>
        /// Not a DataMember, so deserialization does not restore it.
        /// </summary>
        public bool IsBigHTMLBody { get; set; }

        public bool IsHTMLBody
        {
            get { return this.Has_Html_Part == 1; }
        }

        /// <summary>
        /// The sign of Priority decides: positive is high, negative is low, zero is neither.
        /// </summary>
        public bool IsHiPriority
        {
            get { return this.Priority > 0; }
        }

        public bool IsLoPriority
        {
            get { return this.Priority < 0; }
        }

        /// <summary>
        /// Unread of null or anything but 1 counts as read.
        /// </summary>
        public bool IsRead
        {
            get { return this.Unread != 1; }
        }

        public DateTime DateConverted 
        {
            get 
            { 
                return this.DateFull.FromUnixTicks(); 
            }
        }

        /// <summary>
        /// Plain bodies come from Let_Body; big HTML bodies come from Let_Body_Converted after one
        /// leading "\n\n" is removed and written back, so every read can strip again: "\n\n\n\nHi"
        /// reads "\n\nHi" first and "Hi" second.
        /// </summary>
        public string Body
        {
            get 
            {
                if (!this.IsBigHTMLBody)
                {
                    return this.Let_Body;
                }

                if (!string.IsNullOrEmpty(this.Let_Body_Converted) && this.Let_Body_Converted.StartsWith("\n\n"))
                {
                    this.Let_Body_Converted = this.Let_Body_Converted.Remove(0, 2);
                }

                return this.Let_Body_Converted;
            }
        }

        /// <summary>
        /// A null Reply or Forward never passes the &gt; 0 tests; Reply 2 with Forward null gives
        /// Replyed, and both positive gives Both.
        /// </summary>
        public MailResponseType ResponseType
        {
            get
            {
                if (this.Reply > 0 && this.Forward > 0)
                {
                    return MailResponseType.Both;
                }

                if (this.Reply > 0)
                {
                    return MailResponseType.Replyed;
                }

                if (this.Forward > 0)
                {
                    return MailResponseType.Forwarded;
                }

                return MailResponseType.None;
            }
        }

        /// <summary>
        /// Equal when Ids match; two mails with null Ids are also equal, since object.Equals(null,
        /// null) is true.
        /// </summary>
        public bool Equals(Mail other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.Id, this.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact Mail type, so a subclass instance never equals a Mail.
            if (obj.GetType() != typeof(Mail)) return false;
            return Equals((Mail)obj);
        }

        public override int GetHashCode()
        {
            // Hashes only Id, matching Equals; a null Id hashes to 0.
            return (this.Id != null ? this.Id.GetHashCode() : 0);
        }
        
        /// <summary>
        /// Adds each attachment's UsefulMemorySize when the list is non-null; Let_Body, FromFull,
        /// ReplyTo, ReplyAllTo, Snippet and IsSecure are not counted.
        /// </summary>
        protected override int CalculateUsefulMemorySize()
        {
            return
                GetMemorySize(Id) +
                GetMemorySize(Priority) +
                GetMemorySize(Reply) +
                GetMemorySize(Forward) +
                GetMemorySize(MessageId) +
                GetMemorySize(FolderId) +
                GetMemorySize(Unread) +
                GetMemorySize(Flagged) +
                GetMemorySize(DateFull) +
                GetMemorySize(To_From) +
                GetMemorySize(From) +
                GetMemorySize(To) +
                GetMemorySize(CC) +
                GetMemorySize(Subject) +
                GetMemorySize(SubjectRe) +
                GetMemorySize(SubjectFwd) +
                GetMemorySize(Let_Body_Re_Plain) +
                GetMemorySize(Let_Body_Fw_Plain) +
                GetMemorySize(Let_Body_Converted) +
                GetMemorySize(AttachmentHost) +
                GetMemorySize(Attachfiles) +
                GetMemorySize(Attachfiles_Items) +
                (this.Attachments != null ? this.Attachments.Sum(i => i.UsefulMemorySize) : 0);
        }
    }
}
