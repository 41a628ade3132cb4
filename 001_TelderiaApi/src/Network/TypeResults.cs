/*
 * Tells the web client how to hand back the response body; the getters use Json, String and
 * Stream.
 */
namespace Telderia.Api.Network
{
	public enum TypeResults
	{
		Json,
		String,
		Stream,
		Redirect,
		StatusCode
	}
}
