/*
 * Identifies which screen or internal task issues a request; the getters forward it to
 * WebClientFabric.
 */
namespace Telderia.Api.Network
{
	public enum RequestContext
	{
		UiAuth,
		UiReg,
		UiMessages,
		UiMessage,
		UiCreate,
		UiFolders,
		UiSettings,
		UiAddressbook,
		UiAnketa,
		UiSearchresult,
		Internal,
		InternalPrefetcher,
		InternalAccountUpdateCounter
	}
}
