/*
 * Fetches signup captcha data in two steps. GetCaptchaInfoAsync requests an XML description and
 * parses it into CaptchaTokens; the caller then passes its image link to GetCaptchaImageAsync,
 * which downloads the picture as bytes. Both methods get a web client from WebClientFabric and
 * report through the callback they are given.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Telderia.Api.Network;
using Telderia.Model;

namespace Telderia.Api.Getters
{
	public class CaptchaGetter
	{
		public void GetCaptchaInfoAsync(RequestContext context, Action<CallbackResult<CaptchaTokens>> captchaCallback)
		{
			// The current tick count is appended as rnd, so consecutive requests use different
			// URLs.
			var requestUrl = string.Format("https://signup.example/cgi-bin/signup?mobileagent&rnd={0}", DateTime.Now.Ticks);

			var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.Captcha, context, requestUrl);
			client.ProcessUploadStringAsync("GET", string.Empty,
				(response) =>
				{
					// A missing or non-string body becomes empty, which then fails parsing and
					// yields ServerError.
					var xml = response.ResultObject as string ?? string.Empty;

					var apiResult = new CallbackResult<CaptchaTokens>();
					
					// Non-successful transport results pass through unchanged, with no
					// ResultObject.
					apiResult.Result = response.Result;

					if (apiResult.Result == CallbackResults.Successful)
					{
						try
						{
							// Ampersands become plus signs before parsing so that unescaped ones
							// do not break the XML reader, and DTDs are ignored; the image link
							// turns them back, e.g. a=1&b=2 is parsed as a=1+b=2 and restored to
							// a=1&b=2.
							var parsedXml = XDocument.Load(XmlReader.Create(new StringReader(xml.Replace("&", "+")), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }));

							var result = parsedXml.Root.Elements().ToList();

							// The value is taken from the last attribute of the first three root
							// children, in order: id, image link, image id.
							var captchaTokens = new CaptchaTokens
													{
														Id = result[0].Attributes().Last().Value,
														ImageLink = new Uri(string.Format("https://signup.example/cgi-bin/{0}", result[1].Attributes().Last().Value.Replace("+", "&")), UriKind.Absolute),
														ImageId = result[2].Attributes().Last().Value
													};

							apiResult.ResultObject = captchaTokens;
						}
						catch (Exception)
						{
							// An empty body, a body that is not XML, or fewer than three children.
							apiResult.Result = CallbackResults.ServerError;
						}
					}

					captchaCallback.Invoke(apiResult);
				}, TypeResults.String);
		}

		public void GetCaptchaImageAsync(RequestContext context, Action<CallbackResult<byte[]>> imageCallback, string imageLink)
		{
			var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.Captcha, context, imageLink);
			client.ProcessUploadStringAsync("GET", string.Empty,
				(response) =>
				{
					var apiResult = new CallbackResult<byte[]>();

					// The outcome depends only on whether a stream came back, not on the transport
					// result; any stream is read fully into a byte array.
					var result = response.ResultObject as Stream;

					if (result == null)
					{
						apiResult.Result = CallbackResults.Failed;
					}
					else
					{
						using (var ms = new MemoryStream())
						{
							result.CopyTo(ms);

							var responseData = ms.ToArray();

							apiResult.Result = CallbackResults.Successful;
							apiResult.ResultObject = responseData;
						}
					}

					imageCallback.Invoke(apiResult);
				}, TypeResults.Stream);
		}
	}
}
