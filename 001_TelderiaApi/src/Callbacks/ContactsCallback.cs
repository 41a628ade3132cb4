/*
 * Result payload pairing a list of contacts with an integer total.
 */
using System.Collections.Generic;
using Telderia.Model;

namespace Telderia.Api.Callbacks
{
	public class ContactsCallback
	{
		public int Total { get; set; }
		public List<Contact> Result { get; set; }
	}
}
