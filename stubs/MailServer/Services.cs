// Stand-in for the web mail service, written for the Telderia project: the hosts beside the mail API (files, sign-up, captcha, push, avatars, tokens, OAuth).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telderia.Stubs.MailServer
{
    /// <summary>Attachment bytes: attachment host, preview host, TNEF parts, browser downloads.</summary>
    internal static class Files
    {
        public static HttpResponse Download(MailState S, MailApi api, HttpRequest r, bool tnef = false, bool preview = false, string contentType = null)
        {
            var s = api.SessionOf(r);
            if (s == null) return HttpResponse.Fail(403);
            var a = S.Account(s.Email);
            var parts = (r.Q("id") ?? "").Split(';');
            var m = a.Message(parts[0]);
            var folder = m == null ? null : a.Folder(m.FolderId);
            if (folder == null || folder.IsLocked && !s.UnlockedFolders.Contains(folder.Id)) return HttpResponse.Fail(404);
            int.TryParse(parts.Length == 3 ? parts[2] : "", out var n);
            int.TryParse(r.Q("tnef_id"), out var k);
            var file = n >= 1 && n <= m.Attachments.Count ? m.Attachments[n - 1] : null;
            if (file != null && tnef) file = file.TnefParts != null && k >= 1 && k <= file.TnefParts.Count ? file.TnefParts[k - 1] : null;
            else if (file != null && file.TnefParts != null) file = null;
            if (file == null || preview && !file.ContentType.StartsWith("image/")) return HttpResponse.Fail(404);
            var resp = HttpResponse.Bytes(file.Data, contentType ?? file.ContentType);
            return contentType == null ? resp : resp.With("Content-Disposition", "attachment; filename=\"" + file.Name.Replace("\"", "") + "\"");
        }

        /// <summary>aj-https.webmail.example: the phone browser's landing page and downloads.</summary>
        public static HttpResponse Webmail(MailState S, MailApi api, HttpRequest r)
        {
            switch (r.Path)
            {
                case "/cgi-bin/sso":
                    var key = "sso:" + r.Q("t");
                    if (!S.Tokens.TryGetValue(key, out var email) || S.Account(email) == null) return HttpResponse.Fail(403, "link expired");
                    S.Tokens.Remove(key);
                    var s = S.NewSession(S.Account(email));
                    var page = r.Q("page");
                    var resp = page != null && page.StartsWith("https://aj-https.webmail.example") ? HttpResponse.Redirect(page) : HttpResponse.Text("signed in");
                    return resp.With("Set-Cookie", "Mpop=" + s.Id + "; path=/");
                case "/cgi-bin/getattach": return Download(S, api, r, contentType: r.Q("ct") ?? "application/octet-stream");
                case "/cgi-bin/get_tnef_part": return Download(S, api, r, tnef: true, contentType: r.Q("ct") ?? "application/octet-stream");
            }
            return HttpResponse.Fail(404);
        }
    }

    /// <summary>auth.example: the external-viewer token and its one-time browser link.</summary>
    internal static class AuthHost
    {
        public static HttpResponse Handle(MailState S, HttpRequest r)
        {
            if (r.Method != "POST") return HttpResponse.Fail(405);
            if (r.Path == "/token")
            {
                var a = S.Account(r.F("username"));
                if (r.F("grant_type") != "password" || string.IsNullOrEmpty(r.F("client_id")) || a == null || a.Provider == "google" || a.Provider == "outlook" || a.Password != r.F("password"))
                    return HttpResponse.Json(new JObject { ["error"] = "invalid_grant" });
                var token = MailState.NewToken();
                S.Tokens["ext:" + token] = a.Email;
                return HttpResponse.Json(new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 600 });
            }
            if (r.Path == "/oauth2")
            {
                if (string.IsNullOrEmpty(r.F("client_id")) || !S.Tokens.TryGetValue("ext:" + r.F("access_token"), out var email)) return HttpResponse.Fail(403);
                S.Tokens.Remove("ext:" + r.F("access_token"));
                var t = MailState.NewToken();
                S.Tokens["sso:" + t] = email;
                return HttpResponse.Redirect("https://aj-https.webmail.example/cgi-bin/sso?t=" + t);
            }
            return HttpResponse.Fail(404);
        }
    }

    /// <summary>signup.example, signup.service.example and captcha.example.</summary>
    internal static class SignUp
    {
        private static readonly Random Rnd = new Random();
        private static string Code() { lock (Rnd) return Rnd.Next(10000, 100000).ToString(); }
        private static HttpResponse Xml(string status) => HttpResponse.Text("<Result><Status code=\"" + status + "\"/></Result>", "text/xml; charset=utf-8");
        private static HttpResponse Fail(string text) => HttpResponse.Text("<Result><Status code=\"1\" text=\"" + text + "\"/></Result>", "text/xml; charset=utf-8");

        public static HttpResponse Info(MailState S, HttpRequest r)
        {
            if (r.Path == "/cgi-bin/signup")
            {
                var c = new Captcha { Bucket = MailState.NewToken(6), ImageId = MailState.NewToken(6), Answer = Code() };
                c.Image = Png.Captcha(c.Answer);
                S.Captchas[c.ImageId] = c;
                return HttpResponse.Text("<Signup><Bucket value=\"" + c.Bucket + "\"/><Image src=\"captcha_img?c=" + c.ImageId + "\"/><ImageId value=\"" + c.ImageId + "\"/></Signup>", "text/xml; charset=utf-8");
            }
            if (r.Path == "/cgi-bin/captcha_img")
                return S.Captchas.TryGetValue(r.Q("c") ?? "", out var c) ? HttpResponse.Bytes(c.Image, "image/png") : HttpResponse.Fail(404);
            return HttpResponse.Fail(404);
        }

        public static HttpResponse Register(MailState S, HttpRequest r)
        {
            if (r.Path != "/cgi-bin/reg") return HttpResponse.Fail(404);
            // A challenge is used once, right or wrong; the client fetches a new one after a failure.
            if (!S.Captchas.TryGetValue(r.Q("security_image_id") ?? "", out var c) || c.Bucket != r.Q("ID")) return Fail("Captcha expired");
            S.Captchas.Remove(c.ImageId);
            if (c.Answer != (r.Q("security_image_answer") ?? "").Trim()) return Fail("Wrong captcha code");
            var user = (r.Q("Username") ?? "").Trim().ToLowerInvariant();
            var domain = (r.Q("RegistrationDomain") ?? "").Trim().TrimStart('@').ToLowerInvariant();
            if (!Regex.IsMatch(user, "^[a-z0-9][a-z0-9._-]{2,31}$")) return Fail("Invalid user name");
            if (!S.Domains.Contains(domain)) return Fail("Invalid domain");
            var email = user + "@" + domain;
            if (S.Account(email) != null) return Fail("Name is taken");
            var pw = r.Q("Password") ?? "";
            if (pw.Length < 6) return Fail("Password is too short");
            if (pw != r.Q("Password_Verify")) return Fail("Passwords differ");
            if (string.IsNullOrWhiteSpace(r.Q("FirstName")) || string.IsNullOrWhiteSpace(r.Q("LastName"))) return Fail("Name is required");
            if (r.Q("Sex") != "1" && r.Q("Sex") != "2") return Fail("Sex is required");
            DateTime birthday;
            try { birthday = new DateTime(int.Parse(r.Q("BirthYear")), int.Parse(r.Q("BirthMonth")), int.Parse(r.Q("BirthDay"))); }
            catch (Exception) { return Fail("Invalid birth date"); }
            if (birthday > DateTime.UtcNow) return Fail("Invalid birth date");
            var a = S.CreateAccount(email, pw);
            a.FirstName = r.Q("FirstName").Trim(); a.LastName = r.Q("LastName").Trim();
            a.Birthday = birthday; a.Sex = r.Q("Sex"); a.Question = r.Q("Password_Question"); a.Answer = r.Q("Password_Answer");
            return Xml("0");
        }

        /// <summary>captcha.example/c/2: the login-side captcha; the last one shown is the one that counts.</summary>
        public static HttpResponse SwaCaptcha(MailState S, HttpRequest r)
        {
            if (r.Path != "/c/2") return HttpResponse.Fail(404);
            S.SwaCaptchaAnswer = Code();
            return HttpResponse.Bytes(Png.Captcha(S.SwaCaptchaAnswer), "image/png");
        }
    }

    /// <summary>push.service.example</summary>
    internal static class Push
    {
        private static HttpResponse Result(int code, string message) => HttpResponse.Json(new JObject { ["Error"] = new JObject { ["Code"] = code, ["Message"] = message } });

        public static HttpResponse Handle(MailState S, HttpRequest r)
        {
            if (r.Method != "POST") return HttpResponse.Fail(405);
            if (r.Path == "/ss/unsubscribe_by_account")
            {
                var account = r.F("account");
                if (string.IsNullOrEmpty(account)) return Result(400, "account is required");
                int n = S.PushSubscriptions.RemoveAll(p => string.Equals(p.Account, account.Trim(), StringComparison.OrdinalIgnoreCase));
                return Result(0, "removed " + n);
            }
            if (r.Path != "/set_settings") return HttpResponse.Fail(404);
            JArray list;
            try { list = JArray.Parse(r.BodyText); }
            catch (JsonException) { return Result(400, "body is not a JSON array"); }
            var subs = new List<(PushSubscription Sub, int Status)>();
            foreach (var item in list.OfType<JObject>())
            {
                var settings = item["settings"] as JObject;
                var sub = new PushSubscription
                {
                    Account = ((string)item["account"] ?? "").Trim().ToLowerInvariant(), Mpop = (string)item["mpop"] ?? "",
                    Token = (string)item["token"], DeviceId = (string)settings?["device_id"], Settings = settings
                };
                int status = (int?)item["status"] ?? 0;
                if (sub.Account == "" || string.IsNullOrEmpty(sub.DeviceId) || string.IsNullOrEmpty(sub.Token)) return Result(400, "account, token and settings.device_id are required");
                // Subscribing needs a live session of that account; the mpop in the body is the proof.
                if (status != -1 && (!S.Sessions.TryGetValue(sub.Mpop, out var sess) || sess.Email != sub.Account)) return Result(403, "invalid mpop for " + sub.Account);
                subs.Add((sub, status));
            }
            if (subs.Count == 0) return Result(400, "no accounts");
            // The list is the device's whole set: accounts not in it stop getting pushes on that device.
            foreach (var device in subs.Select(x => x.Sub.DeviceId).Distinct().ToList())
                S.PushSubscriptions.RemoveAll(p => p.DeviceId == device);
            S.PushSubscriptions.AddRange(subs.Where(x => x.Status != -1).Select(x => x.Sub));
            return Result(0, "ok");
        }
    }

    /// <summary>avatars.example and avt.foto.alpha.example</summary>
    internal static class Avatars
    {
        public static HttpResponse Pic(MailState S, HttpRequest r)
        {
            var a = r.Path == "/pic" ? S.Account(r.Q("email")) : null;
            return a == null ? HttpResponse.Fail(404) : HttpResponse.Bytes(Png.Solid(90, a.Email), "image/png").With("Cache-Control", "max-age=86400");
        }

        public static HttpResponse Profile(MailState S, HttpRequest r)
        {
            var p = r.Path.Trim('/').Split('/');
            var a = p.Length == 3 && p[2] == "_avatar180"
                ? S.Accounts.Values.FirstOrDefault(x => x.Email.Split('@')[0] == p[1] && MailState.DomainOf(x.Email).Split('.')[0] == p[0]) : null;
            return a == null ? HttpResponse.Fail(404) : HttpResponse.Bytes(Png.Solid(180, a.Email), "image/png");
        }
    }

    /// <summary>External-domain (IMAP/POP collector) sign-up and OAuth sign-in.</summary>
    internal static class External
    {
        private static HttpResponse Reply(int status, JToken body, string email)
            => HttpResponse.Json(new JObject { ["status"] = status, ["body"] = body, ["email"] = email, ["htmlencoded"] = false });

        public static HttpResponse DomainSettings(MailState S, HttpRequest r)
        {
            if (r.Method != "POST") return HttpResponse.Fail(405);
            JObject collect, smtp, user;
            try { collect = JObject.Parse(r.F("collect") ?? ""); smtp = JObject.Parse(r.F("smtp") ?? ""); user = JObject.Parse(r.F("user") ?? ""); }
            catch (JsonException) { return Reply(400, new JObject(), null); }
            var email = ((string)user["email"] ?? "").Trim().ToLowerInvariant();
            if (S.DomainSettingsFailures >= 3)
            {
                if (S.SwaCaptchaAnswer == null || r.F("code") != S.SwaCaptchaAnswer) { S.SwaCaptchaAnswer = null; return Reply(429, null, email); }
                S.SwaCaptchaAnswer = null;
                S.DomainSettingsFailures = 0;
            }
            var bad = new JObject();
            void Check(JObject o, string prefix)
            {
                if (!int.TryParse((string)o["port"], out var port) || port < 1 || port > 65535) bad[prefix + ".port"] = new JObject { ["value"] = o["port"], ["error"] = "invalid" };
                if (!Regex.IsMatch((string)o["server"] ?? "", @"^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$")) bad[prefix + ".server"] = new JObject { ["value"] = o["server"], ["error"] = "invalid" };
            }
            Check(collect, "collect");
            Check(smtp, "smtp");
            var type = (string)collect["type"];
            if (type != "imap" && type != "pop") bad["collect.type"] = new JObject { ["value"] = type, ["error"] = "invalid" };
            HttpResponse fail = null;
            if (bad.Count > 0) fail = Reply(400, bad, email);
            else if (!MailState.IsValidAddress(email) || S.IsLocalDomain(email) || S.Account(email) != null) fail = Reply(500, "exists_domain", email);
            else if (string.IsNullOrEmpty((string)user["password"])) fail = Reply(500, "collect_auth_fail", email);
            if (fail != null) { S.DomainSettingsFailures++; return fail; }
            var a = S.CreateAccount(email, (string)user["password"]);
            a.Provider = "external";
            a.Collector = new JObject { ["collect"] = collect, ["smtp"] = smtp };
            S.DomainSettingsFailures = 0;
            return Reply(200, null, email);
        }

        /// <summary>POST aj.postbox.example/cgi-bin/oauth2_token: a provider's refresh token to a one-time login URI (header X-Auth-URI).</summary>
        public static HttpResponse MailOAuthToken(MailState S, HttpRequest r)
        {
            var resp = HttpResponse.Text("");
            if (r.Method != "POST" || string.IsNullOrEmpty(r.F("client_id")) || string.IsNullOrEmpty(r.F("client_secret"))) return resp;
            if (!S.Tokens.TryGetValue("refresh:" + r.F("refresh_token"), out var owner)) return resp;
            var t = MailState.NewToken();
            S.Tokens["authuri:" + t] = owner.Split('|')[1];
            return resp.With("X-Auth-URI", "https://aj.postbox.example/cgi-bin/oauth2_login?code=" + t);
        }

        /// <summary>The OAuth providers (google: accounts.google.com, www.googleapis.com; outlook: login.live.com, apis.live.net).</summary>
        public static HttpResponse Provider(MailState S, HttpRequest r, string provider, string op)
        {
            switch (op)
            {
                // Unlike the real Google and Microsoft sign-in pages, which make the user sign in
                // and consent and reject a client_id that is not registered, this stub redirects
                // at once with a one-time code for the account named in login_hint and only checks
                // that client_id is not empty.
                case "authorize":
                    var a = S.Account(r.Q("login_hint"));
                    var redirect = r.Q("redirect_uri");
                    if (r.Q("response_type") != "code" || string.IsNullOrEmpty(r.Q("client_id")) || string.IsNullOrEmpty(redirect)) return HttpResponse.Fail(400);
                    if (a == null || a.Provider != provider) return HttpResponse.Text("<html><body>Unknown account</body></html>", "text/html; charset=utf-8");
                    var code = MailState.NewToken();
                    S.Tokens["code:" + code] = provider + "|" + a.Email;
                    return HttpResponse.Redirect(redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code);
                // The real token endpoints also authenticate the client, and for an authorization
                // code they require the same redirect_uri as the authorize request; this stub
                // checks neither, and its reply has no expires_in.
                case "token":
                    string owner;
                    if (r.F("grant_type") == "authorization_code" && S.Tokens.TryGetValue("code:" + r.F("code"), out owner)) S.Tokens.Remove("code:" + r.F("code"));
                    else if (r.F("grant_type") != "refresh_token" || !S.Tokens.TryGetValue("refresh:" + r.F("refresh_token"), out owner)) owner = null;
                    if (owner == null || !owner.StartsWith(provider + "|")) return HttpResponse.Json(new JObject { ["error"] = "invalid_grant" }, 400);
                    var access = MailState.NewToken();
                    var refresh = r.F("refresh_token") ?? MailState.NewToken();
                    S.Tokens["access:" + access] = owner;
                    S.Tokens["refresh:" + refresh] = owner;
                    return HttpResponse.Json(new JObject { ["access_token"] = access, ["token_type"] = "Bearer", ["refresh_token"] = refresh });
                // Only an access_token query parameter is read here, while the real endpoints also
                // accept the token in an Authorization: Bearer header, and the reply carries just
                // the email address where the real ones return further profile fields.
                case "userinfo":
                    if (!S.Tokens.TryGetValue("access:" + r.Q("access_token"), out var who) || !who.StartsWith(provider + "|")) return HttpResponse.Json(new JObject { ["error"] = "invalid_token" }, 401);
                    var email = who.Split('|')[1];
                    return HttpResponse.Json(provider == "google" ? new JObject { ["email"] = email } : new JObject { ["emails"] = new JObject { ["account"] = email } });
            }
            return HttpResponse.Fail(404);
        }
    }
}
