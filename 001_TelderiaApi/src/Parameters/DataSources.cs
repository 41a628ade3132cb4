/*
 * Where a list request reads from (CacheOnly skips the server, ServerOnly skips the cache), plus
 * attachment download modes.
 */
namespace Telderia.Api.Parameters
{
	public enum DataSource
	{
		CacheOnly,
		ServerOnly,
		Both
	}

	public enum DownloadAttachMode
	{
		Normal,
		Preview,
		Inletterimage
	}
}
