/*
 * Result payload holding a single redirect URI as a plain string.
 */
namespace Telderia.Api.Callbacks
{
	public class ExternalTokenCallback
	{
		public string RedirectUri { get; set; }
	}
}
