/*
 * Represents an address-book entry and renders it as a semicolon-terminated recipient string.
 */
namespace Telderia.Model
{
    public class Contact
    {
        public int Priority { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Nick { get; set; }
        public bool? HasAvatar { get; set; }

        /// <summary>
        /// Yields "DisplayName" &lt;Email&gt;; when DisplayName has non-space text, otherwise
        /// Email; alone.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(this.DisplayName))
            {
                return string.Format("\"{0}\" <{1}>;", this.DisplayName, this.Email);
            }
            else
            {
                return string.Format("{0};", this.Email);
            }
        }

        /// <summary>
        /// Falls back to Nick only when Name is null or empty, so a whitespace Name still wins and
        /// ToString then prints the email alone.
        /// </summary>
        public string DisplayName
        {
            get { return string.IsNullOrEmpty(this.Name) ? this.Nick : this.Name; }
        }

        /// <summary>
        /// Lower-cased first character of DisplayName; throws if DisplayName is null or empty.
        /// </summary>
        public string Initial
        {
            get
            {
                return this.DisplayName.Substring(0, 1).ToLower();
            }
        }
    }
}
