/*
 * Returns the bytes of a mail attachment, its preview image or an in-letter image, taking them
 * from the cache when it can and otherwise downloading them. The mode picks which cache lookup
 * runs. A non-empty hit, or the CacheOnly source, ends the call right away with FromCache.
 * Otherwise the code checks the network, builds a URL from the mode and IsTNEF, and gets a client
 * from WebClientFabric. It adds the Mpop cookie holding the CookieToken, sends a GET that asks for
 * a Stream result, and copies the reply into a byte array. Previews and in-letter images are
 * always written back to the cache, while Normal files are written back only for the prefetcher.
 */
using System;
using System.IO;
using System.Net;
using Telderia.Api;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Telderia.Api.Service;
using Telderia.Model;
using Newtonsoft.Json.Linq;

namespace Telderia.Api.Getters
{
	/// <summary>
	/// Has no state besides the cache handler, so one instance can serve many downloads at the same
	/// time.
	/// </summary>
	public class AttachGetter
	{
		private readonly CacheHandler _cacheHandler;

		public AttachGetter(CacheHandler cacheHandler)
		{
			_cacheHandler = cacheHandler;
		}

        /// <summary>
        /// The result always arrives through the callback. On a cache hit or with no network, the
        /// callback runs on the calling thread before this method returns. Otherwise it runs later,
        /// from the web client's response handler.
        /// </summary>
        public void DownloadAttachAsync(RequestContext context, AttachDownloadParameters parameters,
		    Action<CallbackResult<byte[]>> callback)
		{
			var downloadResult = new CallbackResult<byte[]>();

			// Stays null when Mode matches none of the three branches. Such a request therefore
			// goes to the network unless Source is CacheOnly.
			byte[] fileData = null;
		    string uri;
			CookieAwareWebClient webClient;

			if (parameters.Mode == DownloadAttachMode.Normal)
			{
                var downloadingAttach = _cacheHandler.GetFile(parameters.Attach);
                fileData = downloadingAttach!=null ? downloadingAttach.Data : null;
			}
            else if (parameters.Mode == DownloadAttachMode.Preview)
                fileData = _cacheHandler.GetAttachPreview(parameters.Attach.PartID, parameters.Attach.FileName);
            else if (parameters.Mode == DownloadAttachMode.Inletterimage)
                fileData = _cacheHandler.GetInletterImage(parameters.Attach.PartID);

		    // An empty cached array counts as a miss; with Source CacheOnly, the cache result is
		    // returned even when it is null.
		    if (fileData != null && fileData.Length != 0 || parameters.Source == DataSource.CacheOnly)
			{
				downloadResult.Result = CallbackResults.FromCache;
				downloadResult.ResultObject = fileData;
				callback(downloadResult);
				return;
			}

            // NoNetwork is reported with a null ResultObject, and nothing is read from the cache a
            // second time.
            if (!NetworkHelper.IsNetworkAvailable)
            {
				downloadResult.Result = CallbackResults.NoNetwork;
				callback(downloadResult);
				return;
			}

            // Preview mode always uses the preview endpoint, whatever IsTNEF is. The preview size
            // is scaled and then truncated: a ScaleFactor of 1.5 gives fx=315 and fy=210, and 1.7
            // gives fx=357 and fy=238.
            if (parameters.Mode != DownloadAttachMode.Preview)
            uri = parameters.Attach.IsTNEF !=1 ? string.Format("https://{0}/cgi-bin/readmsg/{1}?&id={2}&mode=attachment&notype&mp=wp7&mmp=mail",
			    parameters.AttachmentHost, HttpUtility.UrlEncode(parameters.Attach.FileName), parameters.Attach.PartID) : string.Format("{0}/cgi-bin/get_tnef_part?id={1}&tnef_id={2}&filename={3}&mode=tnef_attach&notype=1",
                    "https://aj.postbox.example", HttpUtility.UrlEncode(parameters.Attach.PartID), parameters.Attach.TNEFID, HttpUtility.UrlEncode(parameters.Attach.FileName));
            else
                uri =
                    string.Format(
                        "https://apf.postbox.example/cgi-bin/readmsg/_preview_{0}?preview=1&id={1}&mode=attachment&channel=&fx={2}&fy={3}&exif=1",
                        HttpUtility.UrlEncode(parameters.Attach.FileName), parameters.Attach.PartID,
                        (int) (210*parameters.ScaleFactor), (int) (140*parameters.ScaleFactor));

            webClient = WebClientFabric.GetWebClient(WebClientFabric.RequestType.DownloadAttach, context, uri, parameters.Tokens.CookieToken, "", "", SignTokenType.None);

            // The cookie's host is chosen by IsTNEF first and by Mode second, while the URL is
            // chosen by Mode first.
            if (parameters.Attach.IsTNEF != 1)
            {
                if (parameters.Mode != DownloadAttachMode.Preview)
                    webClient.CookieContainer.Add(new Uri("https://" + parameters.AttachmentHost),
                                                  new Cookie("Mpop", parameters.Tokens.CookieToken));
                else
                    webClient.CookieContainer.Add(new Uri("https://apf.postbox.example/"),
                                                  new Cookie("Mpop", parameters.Tokens.CookieToken));
            }
            else
            {
                webClient.CookieContainer.Add(new Uri("https://aj.postbox.example"),
                                              new Cookie("Mpop", parameters.Tokens.CookieToken));
            }
            // Any outcome other than a returned stream has a null or non-Stream ResultObject.
            // NoNetwork-free failures, NoAuth and Canceled therefore all reach the caller here as
            // Failed.
            webClient.ProcessUploadStringAsync("GET", string.Empty, response =>
			{
                var stream = response.ResultObject as Stream;

			    if (stream == null)
			    {
                    callback.Invoke(new CallbackResult<byte[]> { Result = CallbackResults.Failed });
			        return;
			    }

			    using (var memoryStream = new MemoryStream())
			    {
			        // Reads in 16 KB chunks until Read returns 0, so replies of any length are
			        // fully copied.
			        var buffer = new byte[16384];
			        int bytes;

			        while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0)
			            memoryStream.Write(buffer, 0, bytes);
			        // MemoryStream.ToArray still works after Close, so the bytes can be taken once
			        // the stream is closed.
			        memoryStream.Close();

			        var resultData = memoryStream.ToArray();

                    if (parameters.Mode == DownloadAttachMode.Preview)
			            _cacheHandler.SaveAttachPreview(parameters.Attach.PartID, resultData);
                    else if (parameters.Mode == DownloadAttachMode.Inletterimage)
                        _cacheHandler.SaveInletterImage(parameters.Attach.PartID, resultData);
                    else if (parameters.Mode == DownloadAttachMode.Normal && context == RequestContext.InternalPrefetcher)
			        {
                        var attach = parameters.Attach;
                        attach.Data = resultData;
			            _cacheHandler.SaveFile(attach);
			        }

			        callback.Invoke(new CallbackResult<byte[]> { Result = CallbackResults.Successful, ResultObject = resultData });
			    }
			},TypeResults.Stream);
		}
	}
}
