/*
 * Keeps shared display preferences that read as true until explicitly set, because each getter
 * falls back to true when its nullable backing field is null.
 */
using System;
using System.Runtime.Serialization;

namespace Telderia.Model
{
    [DataContract]
    public class CommonPreference
    {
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
        /// <summary>
        /// A plain bool backed by a nullable field, so an unset value still reads true and is
        /// serialized as true.
        /// </summary>
        [DataMember]
        public bool IsTileTransparent
        {
            get { return _isTileTransparent ?? true; }
            set { _isTileTransparent = value; }
        }

        #region private fields

        private bool? _mailListShowAvatars;
        private bool? _mailListShowSnippets;
        private Boolean? _isTileTransparent;

        #endregion
    }
}
