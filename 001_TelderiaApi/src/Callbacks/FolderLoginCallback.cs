/*
 * Result payload holding a single boolean result flag.
 */
namespace Telderia.Api.Callbacks
{
	public class FolderLoginCallback
	{
		public bool Result { get; set; }
	}
}
