namespace Telderia.Api.Network
{
	/// <summary>
	/// Which form token pair a request carries; None appends no tokens. After a login renewal the
	/// Sentmsg, Movemsg and Bouncemsg pairs are taken from the new sign tokens.
	/// </summary>
	public enum SignTokenType
	{
		None,
		Form,
		Sentmsg,
		Movemsg,
		Bouncemsg
	}
}
