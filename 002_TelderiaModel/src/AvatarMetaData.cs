/*
 * Records when an email's avatar is next due for refresh; NextUpdate reads and writes the
 * serialized tick count as a DateTime whose Kind comes back Unspecified.
 */
using System;
using System.Runtime.Serialization;

namespace Telderia.Model
{
    [DataContract]
    public class AvatarMetaData
    {
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public long NextUpdateTimestamp { get; set; }

        public DateTime NextUpdate 
        {
            get { return new DateTime(this.NextUpdateTimestamp); }
            set { this.NextUpdateTimestamp = value.Ticks; }
        }
    }
}
