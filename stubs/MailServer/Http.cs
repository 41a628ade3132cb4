// Stand-in for the web mail service, written for the Telderia project: the HTTP/1.1 messages it reads and writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telderia.Stubs.MailServer
{
    public sealed class HttpRequest
    {
        public string Method, Host, Path, RawQuery = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public List<KeyValuePair<string, string>> Query = new List<KeyValuePair<string, string>>();
        private List<KeyValuePair<string, string>> _form;

        public string BodyText => Encoding.UTF8.GetString(Body);
        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;

        /// <summary>Form fields of a urlencoded body (empty for other bodies).</summary>
        public List<KeyValuePair<string, string>> Form
        {
            get
            {
                if (_form == null)
                    _form = (Header("Content-Type") ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
                        ? ParsePairs(BodyText) : new List<KeyValuePair<string, string>>();
                return _form;
            }
        }

        /// <summary>A query parameter; the LAST occurrence wins (the client repeats some).</summary>
        public string Q(string name) => Last(Query, name);
        public string F(string name) => Last(Form, name);
        public List<string> FAll(string name) => Form.Where(p => p.Key == name).Select(p => p.Value).ToList();

        public string Cookie(string name)
        {
            string found = null;
            foreach (var part in (Header("Cookie") ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim() == name) found = part.Substring(eq + 1).Trim();
            }
            return found;
        }

        private static string Last(List<KeyValuePair<string, string>> list, string name)
        {
            for (int i = list.Count - 1; i >= 0; i--) if (list[i].Key == name) return list[i].Value;
            return null;
        }

        /// <summary>Splits a=b&amp;c pairs; empty pairs are skipped, bare keys get "".</summary>
        public static List<KeyValuePair<string, string>> ParsePairs(string s)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var pair in (s ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string k = eq < 0 ? pair : pair.Substring(0, eq), v = eq < 0 ? "" : pair.Substring(eq + 1);
                list.Add(new KeyValuePair<string, string>(WebUtility.UrlDecode(k), WebUtility.UrlDecode(v)));
            }
            return list;
        }

        public sealed class Part { public string Name, FileName, ContentType; public byte[] Data; }

        /// <summary>multipart/form-data parts; accepts LF as well as CRLF line ends.</summary>
        public List<Part> Multipart()
        {
            var parts = new List<Part>();
            var ct = Header("Content-Type") ?? "";
            int bi = ct.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (bi < 0) return parts;
            var delim = Encoding.ASCII.GetBytes("--" + ct.Substring(bi + 9).Trim('"', ' '));
            int pos = IndexOf(Body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 < Body.Length && Body[start] == '-' && Body[start + 1] == '-') break;
                int next = IndexOf(Body, delim, start);
                if (next < 0) break;
                string nl = start < Body.Length && Body[start] == '\r' ? "\r\n" : "\n";
                start += nl.Length;
                int end = next - nl.Length;
                var sep = Encoding.ASCII.GetBytes(nl + nl);
                int hEnd = IndexOf(Body, sep, start);
                if (hEnd < 0 || hEnd > end) { pos = next; continue; }
                var part = new Part { Data = Body.Skip(hEnd + sep.Length).Take(Math.Max(0, end - hEnd - sep.Length)).ToArray() };
                foreach (var line in Encoding.UTF8.GetString(Body, start, hEnd - start).Split('\n'))
                {
                    var l = line.TrimEnd('\r');
                    if (l.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase)) part.ContentType = l.Substring(13).Trim();
                    if (!l.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) continue;
                    part.Name = Attr(l, "name");
                    part.FileName = Attr(l, "filename");
                }
                parts.Add(part);
                pos = next;
            }
            return parts;
        }

        private static string Attr(string line, string name)
        {
            int i = line.IndexOf("; " + name + "=\"", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            i += name.Length + 4;
            int j = line.IndexOf('"', i);
            return j < 0 ? line.Substring(i) : line.Substring(i, j - i);
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int k = 0;
                while (k < needle.Length && hay[i + k] == needle[k]) k++;
                if (k == needle.Length) return i;
            }
            return -1;
        }
    }

    public sealed class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body = new byte[0];

        public HttpResponse With(string name, string value) { Headers.Add(new KeyValuePair<string, string>(name, value)); return this; }

        public static HttpResponse Text(string text, string type = "text/plain; charset=utf-8", int status = 200)
            => new HttpResponse { Status = status, ContentType = type, Body = Encoding.UTF8.GetBytes(text) };
        public static HttpResponse Json(JToken json, int status = 200)
            => Text(json.ToString(Formatting.None), "application/json; charset=utf-8", status);
        public static HttpResponse Bytes(byte[] data, string type) => new HttpResponse { ContentType = type, Body = data };
        public static HttpResponse Fail(int status, string text = null) => Text(text ?? Reason(status), "text/plain; charset=utf-8", status);
        public static HttpResponse Redirect(string location) => Text("", "text/html; charset=utf-8", 302).With("Location", location);

        public static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 302: return "Found";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 502: return "Bad Gateway";
                default: return status >= 500 ? "Internal Server Error" : "Status";
            }
        }

        public void WriteTo(Stream s, bool close)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(Status).Append(' ').Append(Reason(Status)).Append("\r\n");
            head.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(Body.Length).Append("\r\n");
            if (close) head.Append("Connection: close\r\n");
            foreach (var h in Headers) head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            head.Append("\r\n");
            var bytes = Encoding.UTF8.GetBytes(head.ToString());
            s.Write(bytes, 0, bytes.Length);
            s.Write(Body, 0, Body.Length);
            s.Flush();
        }
    }

    /// <summary>Reads request lines and bodies from a (plain or TLS) stream.</summary>
    internal sealed class HttpReader
    {
        private readonly Stream _s;
        private readonly byte[] _buf = new byte[16384];
        private int _pos, _len;

        public HttpReader(Stream s) { _s = s; }

        private bool Fill()
        {
            _pos = 0;
            _len = _s.Read(_buf, 0, _buf.Length);
            return _len > 0;
        }

        public string ReadLine()
        {
            var sb = new StringBuilder();
            while (true)
            {
                if (_pos >= _len && !Fill()) return sb.Length == 0 ? null : sb.ToString();
                byte b = _buf[_pos++];
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
                if (sb.Length > 65536) throw new IOException("line too long");
            }
        }

        public byte[] ReadExact(int n)
        {
            var data = new byte[n];
            int got = 0;
            while (got < n)
            {
                if (_pos >= _len && !Fill()) throw new IOException("body cut short");
                int take = Math.Min(n - got, _len - _pos);
                Buffer.BlockCopy(_buf, _pos, data, got, take);
                _pos += take; got += take;
            }
            return data;
        }

        /// <summary>Reads one request head and body; null at end of stream.</summary>
        public HttpRequest Read(Stream output)
        {
            string line;
            do { line = ReadLine(); if (line == null) return null; } while (line.Length == 0);
            var parts = line.Split(' ');
            if (parts.Length < 3) throw new IOException("bad request line");
            var req = new HttpRequest { Method = parts[0].ToUpperInvariant(), Path = parts[1] };
            while (!string.IsNullOrEmpty(line = ReadLine()))
            {
                int c = line.IndexOf(':');
                if (c > 0) req.Headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
            }
            if (string.Equals(req.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                output.Write(cont, 0, cont.Length);
                output.Flush();
            }
            if ((req.Header("Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var body = new MemoryStream();
                while (true)
                {
                    var size = Convert.ToInt32((ReadLine() ?? "0").Split(';')[0].Trim(), 16);
                    if (size == 0) { while (!string.IsNullOrEmpty(ReadLine())) { } break; }
                    body.Write(ReadExact(size), 0, size);
                    ReadLine();
                }
                req.Body = body.ToArray();
            }
            else if (int.TryParse(req.Header("Content-Length"), out var len) && len > 0)
                req.Body = ReadExact(len);
            return req;
        }
    }
}
