/*
 * Mail list item layouts, each mapped to a template by MailItemTemplateConverter.
 */
namespace Telderia.UI.Services
{
    public enum MailView { FullView, NoAvatar, NoSnippet, Compact }
}
