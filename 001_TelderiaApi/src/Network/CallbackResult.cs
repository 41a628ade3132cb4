namespace Telderia.Api.Network
{
	public class CallbackResult<T>
	{
		/// <summary>
		/// Meaningful only for some Result values. For NoNetwork it stays at its default.
		/// </summary>
		public T ResultObject { get; set; }
		public CallbackResults Result { get; set; }
	}
}
