/*
 * Push subscription reply whose nested error carries a message and numeric code.
 */
namespace Telderia.Api.Callbacks
{
	public class PushSubscriptionResult
	{
		public ErrorResult Error { get; set; }

		public class ErrorResult
		{
			public string Message { get; set; }
			public int Code { get; set; }
		}
	}
}
