/*
 * How a message has been answered: not at all, replied, forwarded, or both.
 */
namespace Telderia.Model
{
    public enum MailResponseType
    {
        None,
        Replyed,
        Forwarded,
        Both
    }
}
