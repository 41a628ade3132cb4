/*
 * Declares a contract for moving forward or backward one item at a time.
 */
namespace Toolkit.Controls
{
    public interface IReadItem
    {
        void GoNext();
        void GoPrev();
    }
}
