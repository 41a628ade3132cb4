/*
 * Carries data between the web client and its callers. CallbackResult holds a status, the parsed
 * result, response headers and an error. StateRequest bundles a request with its body, callback
 * and expected result type across the Begin/End async calls.
 */
using Newtonsoft.Json.Linq;
using System.Net;

namespace Telderia.Api.Network
{
	public class CallbackResult<T>
	{
		public CallbackResults Result { get; set; }
		public JArray JsonResult { get; set; }
		public T ResultObject;
		public WebHeaderCollection Headers { get; set; }
		public object Error { get; set; }
	}

	public class StateRequest<T>
	{
		public System.Net.HttpWebRequest Request { get; set; }
		public string Uri { get; set; }
		public object Content { get; set; }
		public System.Action<CallbackResult<T>> Callback { get; set; }
		public TypeResults TypeResult { get; set; }
	}
}
