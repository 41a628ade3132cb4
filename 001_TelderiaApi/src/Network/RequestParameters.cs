/*
 * Holds one request's URL, method, string body and the callback that takes a string result.
 */
using System;
using ICSharpCode.SharpZipLib.GZip;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Telderia.Api.Network
{
	public class RequestParameters
	{
		public string Url { get; set; }
		public Action<CallbackResult<string>> Callback { get; set; }
		public string Content { get; set; }
		public string RequestMethod { get; set; }
	}
}
