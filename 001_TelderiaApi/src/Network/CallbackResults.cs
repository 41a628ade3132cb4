/*
 * Outcome codes the getters attach to their asynchronous results, including cache and network
 * states.
 */
namespace Telderia.Api.Network
{
	public enum CallbackResults
	{
		NotModified,
		Successful,
		ServerError,
		Failed,
		FromCache,
		NoAuth,
		NoNetwork,
		Canceled,
		InvalidLogin
	}
}
