using Telderia.Model;

namespace Telderia.Api.Parameters
{
    /// <summary>
    /// Параметры для входа в зашифрованную папку
    /// </summary>
    public class FolderLoginParameters
    {
        /// <summary>
        /// A field, unlike the other members, so binding and serialization that use properties only
        /// will skip it.
        /// </summary>
        public Folder Folder;
        public Tokens Tokens { get; set; }
        public string Password { get; set; }
    }
}
