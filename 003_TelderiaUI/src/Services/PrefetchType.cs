/*
 * Kinds of item a prefetch can target: mail, folder, attachment, preview.
 */
namespace Telderia.UI.Services
{
    public enum PrefetchType { Mail, Folder, Attach, AttachPreview }
}
