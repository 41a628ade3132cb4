/*
 * Describes one mail attachment as a data contract: ids, names, subject, content type, size, TNEF
 * markers and forward upload/delete switches are serialized, while the raw Data bytes are not. The
 * memory-size override reports only PartID, FileName, FileNameShow, ContentType and FileSize.
 */
using System.Runtime.Serialization;
using Toolkit.Extensions;

namespace Telderia.Model
{
    [DataContract]
    public class Attach : MeasurableObject
    {
        [DataMember]
        public string PartID { get; set; }
        [DataMember]
        public string FileId { get; set; }
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public string FileNameShow { get; set; }
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string ContentType { get; set; }
        [DataMember]
        public int FileSize { get; set; }
        [DataMember]
        public int? IsTNEF { get; set; }

        /// <summary>
        /// Serialized under the name tnef_id rather than the property name.
        /// </summary>
        [DataMember(Name = "tnef_id")]
        public int? TNEFID { get; set; }

        /// <summary>
        /// Has no DataMember, so the attachment bytes stay out of the serialized form.
        /// </summary>
        public byte[] Data { get; set; }

        [DataMember]
        public bool IsNeedUploadFwd { get; set; }
        [DataMember]
        public bool IsNeedDeleteFwd { get; set; }

        protected override int CalculateUsefulMemorySize()
        {
            return
                GetMemorySize(PartID) +
                GetMemorySize(FileName) +
                GetMemorySize(FileNameShow) +
                GetMemorySize(ContentType) +
                GetMemorySize(FileSize);
        }
    }
}
