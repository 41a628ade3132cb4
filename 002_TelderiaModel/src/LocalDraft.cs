/*
 * Pairs a locally kept draft Mail with the SendType it will use.
 */
namespace Telderia.Model
{
    public class LocalDraft
    {
        public SendType SendType { get; set; }
        public Mail Mail { get; set; }
    }
}
