// Stand-in for the web mail service, written for the Telderia project: the proxy listener, TLS and routing by host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Telderia.Stubs.MailServer
{
    /// <summary>
    /// The mail service stand-in: an HTTP proxy on 127.0.0.1 that terminates TLS for every host
    /// the client calls and answers from the in-memory <see cref="State"/>.
    /// </summary>
    public sealed class MailServer : IDisposable
    {
        public const string AttachmentHost = "af.postbox.example";

        private readonly TcpListener _listener;
        private readonly Dictionary<string, Func<HttpRequest, HttpResponse>> _hosts;
        private readonly HashSet<TcpClient> _clients = new HashSet<TcpClient>();
        private volatile bool _stopped;

        public int Port { get; }
        public X509Certificate2 Certificate { get; }
        /// <summary>Everything the service holds; lock <c>State.Sync</c> while reading it from another thread.</summary>
        public MailState State { get; } = new MailState();
        /// <summary>Gets one line per request served ("GET host/path?query -> 200"), when set.</summary>
        public Action<string> Log { get; set; }

        private MailServer(string seedFile, int port)
        {
            if (seedFile != null) State.LoadSeed(seedFile);
            else State.Domains.AddRange(MailState.DefaultDomains);
            Certificate = MakeCertificate();

            var api = new MailApi(State, AttachmentHost);
            Func<HttpRequest, HttpResponse> files = r => r.Path.StartsWith("/cgi-bin/readmsg") ? Files.Download(State, api, r) : HttpResponse.Fail(404);
            Func<HttpRequest, HttpResponse> page = r => HttpResponse.Text("<html><body>" + r.Host + "</body></html>", "text/html; charset=utf-8");
            _hosts = new Dictionary<string, Func<HttpRequest, HttpResponse>>(StringComparer.OrdinalIgnoreCase)
            {
                ["aj.postbox.example"] = api.Handle,
                ["aj-https.postbox.example"] = api.Handle,
                [AttachmentHost] = files,
                ["apf.postbox.example"] = r => r.Path.StartsWith("/cgi-bin/readmsg/_preview_") ? Files.Download(State, api, r, preview: true) : HttpResponse.Fail(404),
                ["aj-https.webmail.example"] = r => Files.Webmail(State, api, r),
                ["auth.example"] = r => AuthHost.Handle(State, r),
                ["signup.example"] = r => SignUp.Info(State, r),
                ["signup.service.example"] = r => SignUp.Register(State, r),
                ["captcha.example"] = r => SignUp.SwaCaptcha(State, r),
                ["push.service.example"] = r => Push.Handle(State, r),
                ["avatars.example"] = r => Avatars.Pic(State, r),
                ["avt.foto.alpha.example"] = r => Avatars.Profile(State, r),
                ["accounts.google.com"] = r => External.Provider(State, r, "google", r.Path == "/o/oauth2/auth" ? "authorize" : r.Path == "/o/oauth2/token" ? "token" : null),
                ["www.googleapis.com"] = r => External.Provider(State, r, "google", r.Path == "/oauth2/v1/userinfo" ? "userinfo" : null),
                ["login.live.com"] = r => External.Provider(State, r, "outlook", r.Path == "/oauth20_authorize.srf" ? "authorize" : r.Path == "/oauth20_token.srf" ? "token" : null),
                ["apis.live.net"] = r => External.Provider(State, r, "outlook", r.Path == "/v5.0/me" ? "userinfo" : null),
                ["m.webpost.example"] = page,
                ["touch.webpost.example"] = page,
                ["help.postbox.example"] = page,
            };

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "MailServer accept" }.Start();
        }

        /// <summary>Starts the service on 127.0.0.1 (port 0 picks a free one), optionally loading a seed file.</summary>
        public static MailServer Start(string seedFile = null, int port = 0) => new MailServer(seedFile, port);

        /// <summary>
        /// Points this process's web requests at the service: the default proxy is this server, and a
        /// TLS certificate is trusted exactly when it is the one this server made.
        /// </summary>
        public void UseAsProxy()
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
            var cert = Certificate;
            ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) =>
                presented != null && presented.GetRawCertData().AsSpan().SequenceEqual(cert.RawData);
        }

        /// <summary>Ends every session of an account (or all sessions), as an expiry on the server would.</summary>
        public void DropSessions(string email = null)
        {
            lock (State.Sync)
                foreach (var s in State.Sessions.Values.Where(s => email == null || string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase)).ToList())
                    State.Sessions.Remove(s.Id);
        }

        public void Dispose()
        {
            if (_stopped) return;
            _stopped = true;
            _listener.Stop();
            lock (_clients) foreach (var c in _clients) c.Close();
        }

        private X509Certificate2 MakeCertificate()
        {
            using (var key = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=Telderia mail stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
            }
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (_clients) _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "MailServer connection" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Stream stream = null;
            try
            {
                stream = client.GetStream();
                var reader = new HttpReader(stream);
                string tunnelHost = null;
                while (!_stopped)
                {
                    var req = reader.Read(stream);
                    if (req == null) break;
                    if (req.Method == "CONNECT" && tunnelHost == null)
                    {
                        var host = req.Path.Split(':')[0];
                        if (!_hosts.ContainsKey(host))
                        {
                            HttpResponse.Fail(502, "unknown host " + host).WriteTo(stream, true);
                            break;
                        }
                        var ok = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                        stream.Write(ok, 0, ok.Length);
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(Certificate, false, false);
                        stream = ssl;
                        reader = new HttpReader(ssl);
                        tunnelHost = host;
                        continue;
                    }
                    SetTarget(req, tunnelHost);
                    var resp = Dispatch(req);
                    bool close = string.Equals(req.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(req.Header("Proxy-Connection"), "close", StringComparison.OrdinalIgnoreCase);
                    resp.WriteTo(stream, close);
                    if (close) break;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException || e is System.Security.Authentication.AuthenticationException
                                       || e is ArgumentException) { }
            finally
            {
                lock (_clients) _clients.Remove(client);
                stream?.Dispose();
                client.Close();
            }
        }

        /// <summary>Fills Host, Path and Query from the request target (absolute for plain proxying, a path inside a tunnel).</summary>
        private static void SetTarget(HttpRequest req, string tunnelHost)
        {
            var target = req.Path;
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                req.Host = new Uri(target).Host;
                int slash = target.IndexOf('/', target.IndexOf("//", StringComparison.Ordinal) + 2);
                target = slash < 0 ? "/" : target.Substring(slash);
            }
            else
            {
                req.Host = tunnelHost ?? (req.Header("Host") ?? "").Split(':')[0];
            }
            int q = target.IndexOf('?');
            req.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            req.RawQuery = q < 0 ? "" : target.Substring(q + 1);
            req.Query = HttpRequest.ParsePairs(req.RawQuery);
        }

        private HttpResponse Dispatch(HttpRequest req)
        {
            HttpResponse resp;
            if (!_hosts.TryGetValue(req.Host ?? "", out var handler)) resp = HttpResponse.Fail(502, "unknown host " + req.Host);
            else
            {
                try { lock (State.Sync) resp = handler(req); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("MailServer: " + req.Method + " " + req.Host + req.Path + ": " + e);
                    resp = HttpResponse.Fail(500);
                }
            }
            Log?.Invoke(req.Method + " " + req.Host + req.Path + (req.RawQuery.Length > 0 ? "?" + req.RawQuery : "") + " -> " + resp.Status);
            return resp;
        }
    }
}
