/*
 * Builds a multipart/form-data body in memory. Two newlines and the first boundary open the body.
 * Each item then adds a header block with its name, file name and content type, a blank line, its
 * bytes and the next boundary line. A final "--" and newline close the body. The returned stream
 * is rewound to position 0, ready to be read or copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telderia.Api.Network
{
	public class MultipartFormData
	{
		/// <summary>
		/// The boundary is the current tick count in hex, fixed per instance, so it must be the one
		/// named in the request's Content-Type.
		/// </summary>
		public readonly string Boundary = DateTime.Now.Ticks.ToString("x");
		private readonly List<MultipartFormDataItem> _items = new List<MultipartFormDataItem>();

		public void Add(MultipartFormDataItem item)
		{
			_items.Add(item);
		}

		public MemoryStream GetStream()
		{
			var stream = new MemoryStream();
			byte[] data = Encoding.UTF8.GetBytes(Environment.NewLine + Environment.NewLine + "--" + Boundary);
			stream.Write(data, 0, data.Length);
			if (_items != null)
				foreach (var item in _items)
				{
					string header = String.Format(HEADER_FORMAT, item.Name, item.FileName, item.ContentType);
					data = Encoding.UTF8.GetBytes(header);
					stream.Write(data, 0, data.Length);

					// Each item needs non-null Data, whose length is read here.
					stream.Write(item.Data, 0, item.Data.Length);

					data = Encoding.UTF8.GetBytes(Environment.NewLine + "--" + Boundary);
					stream.Write(data, 0, data.Length);
				}
			data = Encoding.UTF8.GetBytes("--" + Environment.NewLine);
			stream.Write(data, 0, data.Length);
			stream.Position = 0;
			return stream;
		}

		private static string HEADER_FORMAT = Environment.NewLine + "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"" + Environment.NewLine + "Content-Type: {2}" + Environment.NewLine + Environment.NewLine;
	}

	public class MultipartFormDataItem
	{
		public string Name;
		public string FileName;
		public string ContentType;
		public byte[] Data;
	}
}
