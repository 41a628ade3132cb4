// Stand-in for the web mail service, written for the Telderia project: the web mail API (/cgi-bin/* on aj.postbox.example).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Telderia.Stubs.MailServer
{
    internal sealed class MailApi
    {
        private readonly MailState S;
        private readonly string _attachmentHost;

        public MailApi(MailState state, string attachmentHost) { S = state; _attachmentHost = attachmentHost; }

        // ---- envelopes ----

        internal static JArray Ajax(string status, params object[] payload)
        {
            var a = new JArray("AjaxResponse", status);
            foreach (var p in payload) a.Add(p as JToken ?? JToken.FromObject(p));
            return a;
        }

        internal static HttpResponse Ok(params object[] payload) => HttpResponse.Json(Ajax("OK", payload));
        internal static HttpResponse Err(string why) => HttpResponse.Json(Ajax("Error", new JObject { ["Error"] = why }));
        internal static HttpResponse NoAuth() => HttpResponse.Json(Ajax("NoAuth"));

        /// <summary>List and folder-name slots: html-escaped, then percent-encoded ('+' as %2B).</summary>
        internal static string Enc(string s) => Uri.EscapeDataString(WebUtility.HtmlEncode(s ?? ""));
        private static string H(string s) => WebUtility.HtmlEncode(s ?? "");
        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private static int Int(string s, int dflt) => int.TryParse(s, out var v) ? v : dflt;

        internal static JObject TokensJson(Account a) => JObject.FromObject(a.SignTokens);

        /// <summary>The session named by the Mpop cookie, or null.</summary>
        internal Session SessionOf(HttpRequest r)
        {
            var id = r.Cookie("Mpop");
            if (string.IsNullOrEmpty(id) || !S.Sessions.TryGetValue(id, out var s)) return null;
            if (S.Account(s.Email) != null) return s;
            S.Sessions.Remove(id);
            return null;
        }

        private static bool Signed(HttpRequest r, Account a, string kind)
            => r.Q("form_token") == a.SignTokens["Form_Token_" + kind] && r.Q("form_sign") == a.SignTokens["Form_Sign_" + kind];

        private static bool Visible(Session s, Account a, Message m)
        {
            var f = a.Folder(m.FolderId);
            return f != null && (!f.IsLocked || s.UnlockedFolders.Contains(f.Id));
        }

        // ---- dispatch ----

        public HttpResponse Handle(HttpRequest r)
        {
            switch (r.Path)
            {
                case "/cgi-bin/auth": return Login(r);
                case "/cgi-bin/oauth2_login": return OAuthLogin(r);
                case "/cgi-bin/logout":
                    var old = SessionOf(r);
                    if (old != null) S.Sessions.Remove(old.Id);
                    return Ok();
                case "/api/v1/user/signup/external/unknown": return External.DomainSettings(S, r);
                case "/cgi-bin/get_tnef_part": return Files.Download(S, this, r, tnef: true);
                case "/cgi-bin/oauth2_token": return External.MailOAuthToken(S, r);
            }
            if (!r.Path.StartsWith("/cgi-bin/")) return HttpResponse.Fail(404);

            var s = SessionOf(r);
            if (s == null) return NoAuth();
            var a = S.Account(s.Email);
            switch (r.Path)
            {
                case "/cgi-bin/checknew": return CheckNew(r, s, a);
                case "/cgi-bin/readmsg": return ReadMsg(r, s, a);
                case "/cgi-bin/gosearch": return Signed(r, a, "Movemsg") ? Search(r, s, a) : Err("form_sign");
                case "/cgi-bin/gosearch_ajax": return Suggest(r, a);
                case "/cgi-bin/movemsg": return Signed(r, a, "Movemsg") ? MoveMsg(r, s, a) : Err("form_sign");
                case "/cgi-bin/spamabuse": return SpamAbuse(r, s, a);
                case "/cgi-bin/clearfolder": return Signed(r, a, "Movemsg") ? ClearFolder(r, a) : Err("form_sign");
                case "/cgi-bin/folderlogin": return FolderLogin(r, s, a);
                case "/cgi-bin/addressbook":
                    var list = a.Contacts.OrderByDescending(c => c.Priority).Select(c => new JObject
                    {
                        ["Nick"] = string.IsNullOrEmpty(c.Nick) ? c.Email.Split('@')[0] : c.Nick,
                        ["Email"] = c.Email, ["Name"] = c.Name ?? "", ["Priority"] = c.Priority
                    });
                    return Ok(new JObject { ["Total"] = a.Contacts.Count, ["Result"] = new JArray(list) });
                case "/cgi-bin/sentmsg": return Signed(r, a, "Sentmsg") ? SentMsg(r, a) : Err("form_sign");
                case "/cgi-bin/attach_upload2": return DeleteAttach(r, a);
            }
            return HttpResponse.Fail(404);
        }

        // ---- sign-in ----

        private HttpResponse Login(HttpRequest r)
        {
            var email = (r.Q("Login") ?? "").Trim().ToLowerInvariant();
            var a = S.Account(email);
            if (a == null)
                return MailState.IsValidAddress(email) && !S.IsLocalDomain(email) ? SwaStatus("708") : Ok("Ok=0");
            if (a.Status != null) return SwaStatus(a.Status);
            if (a.Provider == "google") return SwaStatus("802");
            if (a.Provider == "outlook") return SwaStatus("805");
            return a.Password == (r.Q("Password") ?? "") ? SessionReply(a) : Ok("Ok=0");
        }

        private HttpResponse OAuthLogin(HttpRequest r)
        {
            var key = "authuri:" + r.Q("code");
            if (!S.Tokens.TryGetValue(key, out var email) || S.Account(email) == null) return Ok("Ok=0");
            S.Tokens.Remove(key);
            return SessionReply(S.Account(email));
        }

        private static HttpResponse SwaStatus(string code) => Ok("Ok=0").With("X-SWA-STATUS", code);

        private HttpResponse SessionReply(Account a)
        {
            var s = S.NewSession(a);
            return Ok("Ok=1", TokensJson(a)).With("Set-Cookie", "Mpop=" + s.Id + "; path=/");
        }

        // ---- reading ----

        private HttpResponse CheckNew(HttpRequest r, Session s, Account a)
        {
            var folder = a.Folder(r.Q("folder") ?? "");
            if (folder == null) return Err("no such folder");
            if (folder.IsLocked && !s.UnlockedFolders.Contains(folder.Id))
                return HttpResponse.Json(Ajax("AccessDenied", new JArray(0, folder.Id)));
            int page = Math.Max(1, Int(r.Q("page"), 1)), count = Math.Clamp(Int(r.Q("count"), 20), 1, 200);
            var rows = a.Messages.Where(m => m.FolderId == folder.Id)
                .OrderByDescending(m => m.Id, StringComparer.Ordinal)
                .Skip((page - 1) * count).Take(count).Select(Row);
            int totalUnread = a.Messages.Count(m => m.Unread && m.FolderId != FolderIds.Spam && m.FolderId != FolderIds.Trash);
            return Ok(0, 0, 0, 0, 0, totalUnread, FoldersJson(a), new JArray(rows), TokensJson(a));
        }

        private static JArray FoldersJson(Account a) => new JArray(a.Folders.Select(f => new JArray(
            f.Id, Enc(f.Name), a.Messages.Count(m => m.FolderId == f.Id && m.Unread), a.Messages.Count(m => m.FolderId == f.Id), f.IsLocked ? 1 : 0)));

        private static KeyValuePair<string, string> Sender(Message m)
            => MailState.ParseAddresses(m.From).DefaultIfEmpty(new KeyValuePair<string, string>("", "")).First();

        private static string SenderFull(Message m)
        {
            var f = Sender(m);
            return MailState.FormatAddress(f.Key != "" ? f.Key : f.Value, f.Value);
        }

        /// <summary>A message-list row (checknew, gosearch): 24 slots.</summary>
        internal static JArray Row(Message m)
        {
            var from = Sender(m);
            var toFrom = m.FolderId == FolderIds.Sent || m.FolderId == FolderIds.Drafts
                ? string.Join(", ", MailState.ParseAddresses(m.To).Select(p => p.Key != "" ? p.Key : p.Value))
                : from.Key != "" ? from.Key : from.Value;
            int prio = m.Priority == 1 ? 1 : m.Priority == 5 ? -1 : 0;
            return new JArray(m.Id, m.Unread ? 1 : 0, prio, m.Replied ? 1 : 0, m.Forwarded ? 1 : 0, 0, Flat(m).Count,
                Enc(toFrom), 0, Enc(m.Subject), m.Date, 0, 0, 0, 0, m.Flagged ? 1 : 0, m.FolderId, 0, 0,
                Enc(from.Value), Enc(SenderFull(m)), 0, Enc(m.To), Enc(m.Cc));
        }

        /// <summary>Attachments as the client lists them: winmail.dat parts are listed one by one.</summary>
        internal static List<(Attachment File, string PartId, int TnefId)> Flat(Message m)
        {
            var list = new List<(Attachment, string, int)>();
            for (int n = 0; n < m.Attachments.Count; n++)
            {
                var att = m.Attachments[n];
                var partId = m.Id + ";0;" + (n + 1);
                if (att.TnefParts == null) list.Add((att, partId, 0));
                else for (int k = 0; k < att.TnefParts.Count; k++) list.Add((att.TnefParts[k], partId, k + 1));
            }
            return list;
        }

        internal static JObject AttachJson(Attachment f, string partId, int tnefId)
        {
            var o = new JObject
            {
                ["PartID"] = partId, ["FileId"] = f.FileId, ["FileName"] = f.Name, ["FileNameShow"] = f.Name,
                ["ContentType"] = f.ContentType, ["FileSize"] = (f.Data.Length + 1023) / 1024, ["IsTNEF"] = tnefId > 0 ? 1 : 0
            };
            if (tnefId > 0) o["tnef_id"] = tnefId;
            return o;
        }

        private HttpResponse ReadMsg(HttpRequest r, Session s, Account a)
        {
            var m = a.Message(r.Q("id") ?? "");
            if (m == null) return Err("no such message");
            if (!Visible(s, a, m)) return Ok(new JObject { ["Id"] = m.Id, ["FolderId"] = m.FolderId, ["IsSecure"] = 1 });

            var text = m.Text ?? "";
            var body = text;
            if (m.Html != null)
            {
                body = m.Html;
                foreach (var (f, partId, _) in Flat(m).Where(x => x.File.Cid != null))
                    body = body.Replace("cid:" + f.Cid, "https://" + _attachmentHost + "/cgi-bin/readmsg?id=" + partId + "&mode=attachment&bs=1&bl=1&ct="
                                                        + Uri.EscapeDataString(f.ContentType) + "&cn=" + Uri.EscapeDataString(f.Name));
            }
            var others = MailState.ParseAddresses(m.From).Concat(MailState.ParseAddresses(m.To)).Concat(MailState.ParseAddresses(m.Cc))
                .Where(p => !string.Equals(p.Value, a.Email, StringComparison.OrdinalIgnoreCase))
                .GroupBy(p => p.Value.ToLowerInvariant()).Select(g => g.First());
            var flat = Flat(m);
            var o = new JObject
            {
                ["Id"] = m.Id, ["MessageId"] = m.MessageIdHeader, ["FolderId"] = m.FolderId,
                ["Unread"] = m.Unread ? 1 : 0, ["Flagged"] = m.Flagged ? 1 : 0, ["Priority"] = m.Priority,
                ["Reply"] = m.Replied ? 1 : 0, ["Forward"] = m.Forwarded ? 1 : 0, ["DateFull"] = m.Date,
                ["From"] = H(Sender(m).Value), ["FromFull"] = H(SenderFull(m)), ["To"] = H(m.To), ["CC"] = H(m.Cc),
                ["ReplyTo"] = H(m.ReplyTo != "" ? m.ReplyTo : SenderFull(m)), ["ReplyAllTo"] = H(MailState.JoinAddresses(others)),
                ["Subject"] = H(m.Subject), ["SubjectRe"] = H(Prefixed("Re: ", m.Subject)), ["SubjectFwd"] = H(Prefixed("Fwd: ", m.Subject)),
                ["Let_Body"] = body, ["Let_Body_Converted"] = text,
                ["Let_Body_Re_Plain"] = string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select(l => "> " + l)),
                ["Let_Body_Fw_Plain"] = text, ["Has_Html_Part"] = m.Html != null ? 1 : 0,
                ["AttachmentHost"] = _attachmentHost, ["Attachfiles"] = flat.Count, ["Attachfiles_Items"] = flat.Count,
                ["Attachments"] = new JArray(flat.Select(x => AttachJson(x.File, x.PartId, x.TnefId))), ["IsSecure"] = 0
            };
            o.Merge(TokensJson(a));
            return Ok(new JArray(o));
        }

        private static string Prefixed(string prefix, string subject)
            => subject.StartsWith(prefix.Trim(), StringComparison.OrdinalIgnoreCase) ? subject : prefix + subject;

        private HttpResponse Search(HttpRequest r, Session s, Account a)
        {
            var q = (r.Q("q_query") ?? "").Trim();
            int page = Math.Max(1, Int(r.Q("page"), 1)), count = Math.Clamp(Int(r.Q("count"), 20), 1, 200);
            var hits = q.Length == 0 ? new List<Message>() : a.Messages
                .Where(m => m.FolderId != FolderIds.Spam && m.FolderId != FolderIds.Trash && Visible(s, a, m))
                .Where(m => new[] { m.Subject, m.From, m.To, m.Cc, m.Text }.Any(t => t != null && t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(m => m.Id, StringComparer.Ordinal).ToList();
            return Ok(new JArray(q, hits.Count, new JArray(hits.Skip((page - 1) * count).Take(count).Select(Row))));
        }

        private HttpResponse Suggest(HttpRequest r, Account a)
        {
            string q;
            try { q = JArray.Parse(r.Q("data") ?? "")[0].Value<string>() ?? ""; }
            catch (Exception) { return Err("bad data"); }
            var words = new Dictionary<string, (int Freq, string Cm)>(StringComparer.OrdinalIgnoreCase);
            void Add(string w, string cm)
            {
                if (string.IsNullOrWhiteSpace(w) || q.Length == 0 || !w.StartsWith(q, StringComparison.OrdinalIgnoreCase)) return;
                words[w] = words.TryGetValue(w, out var e) ? (e.Freq + 1, e.Cm) : (1, cm);
            }
            foreach (var c in a.Contacts) { Add(c.Name, "contact"); Add(c.Email, "contact"); }
            foreach (var m in a.Messages.Where(m => m.FolderId != FolderIds.Spam && m.FolderId != FolderIds.Trash))
                foreach (var w in m.Subject.Split(new[] { ' ', ',', '.', ':', ';', '!', '?' }, StringSplitOptions.RemoveEmptyEntries)) Add(w, "");
            var response = words.OrderByDescending(w => w.Value.Freq).ThenBy(w => w.Key).Take(10)
                .Select(w => new JObject { ["Word"] = w.Key, ["Freq"] = w.Value.Freq.ToString(), ["Cm"] = w.Value.Cm });
            return Ok(new JObject { ["AJAXQuery"] = q, ["AJAXResponse"] = "", ["Response"] = new JArray(response) });
        }

        // ---- changing ----

        private HttpResponse MoveMsg(HttpRequest r, Session s, Account a)
        {
            var msgs = r.FAll("id").Select(a.Message).ToList();
            if (msgs.Count == 0 || msgs.Any(m => m == null || !Visible(s, a, m))) return Err("no such message");
            if (r.Q("mark") == "1")
            {
                switch (r.Q("markmessage"))
                {
                    case "1": msgs.ForEach(m => m.Unread = true); break;
                    case "2": msgs.ForEach(m => m.Unread = false); break;
                    case "6": msgs.ForEach(m => m.Flagged = true); break;
                    case "7": msgs.ForEach(m => m.Flagged = false); break;
                    default: return Err("bad markmessage");
                }
                return Ok();
            }
            if (r.Q("move") != "1") return Err("bad request");
            if (r.Q("folder") == "-1")
            {
                if (r.F("remove") != "1" || r.F("confirm") != "on" || msgs.Any(m => m.FolderId != FolderIds.Trash)) return Err("only Trash is emptied");
                a.Messages.RemoveAll(msgs.Contains);
                return Ok();
            }
            var target = a.Folder(r.Q("folder") ?? "");
            if (target == null) return Err("no such folder");
            if (target.IsLocked && !s.UnlockedFolders.Contains(target.Id)) return Err("folder locked");
            foreach (var m in msgs)
            {
                m.FolderId = target.Id;
                if (r.Q("nospam") == "1") a.SpamSenders.Remove(Sender(m).Value);
            }
            return Ok();
        }

        private HttpResponse SpamAbuse(HttpRequest r, Session s, Account a)
        {
            var msgs = r.FAll("id").Select(a.Message).ToList();
            if (msgs.Count == 0 || msgs.Any(m => m == null || !Visible(s, a, m))) return Err("no such message");
            foreach (var m in msgs)
            {
                m.FolderId = FolderIds.Spam;
                var from = Sender(m).Value;
                if (from != "") a.SpamSenders.Add(from);
            }
            return Ok();
        }

        private HttpResponse ClearFolder(HttpRequest r, Account a)
        {
            var folder = r.F("folder");
            if (r.F("func_name") != "clear_folder" || (folder != FolderIds.Trash && folder != FolderIds.Spam)) return Err("bad folder");
            a.Messages.RemoveAll(m => m.FolderId == folder);
            return Ok();
        }

        private HttpResponse FolderLogin(HttpRequest r, Session s, Account a)
        {
            if (r.Q("logout_all_folders") == "1") { s.UnlockedFolders.Clear(); return Ok(); }
            var f = a.Folder(r.Q("logout_folder") ?? r.Q("folder") ?? "");
            if (f == null) return Err("no such folder");
            if (r.Q("logout_folder") != null) { s.UnlockedFolders.Remove(f.Id); return Ok(); }
            if (f.IsLocked && f.Password != r.Q("password")) return HttpResponse.Json(Ajax("WrongPassword"));
            s.UnlockedFolders.Add(f.Id);
            return Ok();
        }

        // ---- writing ----

        private HttpResponse SentMsg(HttpRequest r, Account a)
        {
            switch (r.Q("func_name"))
            {
                case "get_params": return GetParams(r, a);
                case "upload": return Upload(r, a);
                case "send": return Send(r, a, false);
                case "message_to_draft": return Send(r, a, true);
            }
            return Err("bad func_name");
        }

        private HttpResponse GetParams(HttpRequest r, Account a)
        {
            var id = r.Q("id") ?? "";
            var src = id == "" ? null : a.Message(id);
            if (id != "" && src == null) return Err("no such message");
            var ctx = new ComposeContext { Id = MailState.NewToken(5).Substring(0, 9), Email = a.Email, SourceId = id };
            if (src != null)
                foreach (var x in Flat(src))
                    ctx.Attachments.Add(new Attachment { FileId = S.NewFileId(), Name = x.File.Name, ContentType = x.File.ContentType, Data = x.File.Data });
            S.Compose[ctx.Id] = ctx;
            return Ok(new JObject { ["MessageId"] = ctx.Id, ["Attachments"] = new JArray(ctx.Attachments.Select(f => AttachJson(f, "", 0))) });
        }

        private HttpResponse Upload(HttpRequest r, Account a)
        {
            var id = r.Q("message");
            if (string.IsNullOrEmpty(id)) return Err("no message");
            if (!S.Compose.TryGetValue(id, out var ctx)) S.Compose[id] = ctx = new ComposeContext { Id = id, Email = a.Email };
            if (ctx.Email != a.Email) return Err("no such message");
            var added = new JArray();
            foreach (var p in r.Multipart().Where(p => !string.IsNullOrEmpty(p.FileName)))
            {
                var type = MailState.GuessType(p.FileName);
                var f = new Attachment { FileId = S.NewFileId(), Name = p.FileName, ContentType = type != "application/octet-stream" ? type : p.ContentType ?? type, Data = p.Data };
                ctx.Attachments.Add(f);
                added.Add(new JObject { ["FileId"] = f.FileId, ["name"] = p.Name });
            }
            return added.Count == 0 ? Err("no files") : Ok(added);
        }

        private HttpResponse DeleteAttach(HttpRequest r, Account a)
        {
            if (r.Q("func_name") != "cbHardDeleteFile") return Err("bad func_name");
            string fileId, msg;
            try
            {
                var data = JArray.Parse(r.Q("data") ?? "");
                fileId = data[0].Value<string>();
                msg = data[1].Value<string>();
            }
            catch (Exception) { return Err("bad data"); }
            if (msg == null || !msg.StartsWith("message=") || !S.Compose.TryGetValue(msg.Substring(8), out var ctx) || ctx.Email != a.Email) return Err("no such message");
            return ctx.Attachments.RemoveAll(f => f.FileId == fileId) > 0 ? Ok() : Err("no such file");
        }

        private static JObject SendResult(string error) => new JObject { ["Error"] = error, ["ShowSecurityImage"] = "" };

        private HttpResponse Send(HttpRequest r, Account a, bool draft)
        {
            var to = MailState.ParseAddresses(r.F("To"));
            var cc = MailState.ParseAddresses(r.F("CC"));
            var ctxId = r.F("message");
            var ctx = ctxId != null && S.Compose.TryGetValue(ctxId, out var c) && c.Email == a.Email ? c : null;
            var recipients = to.Concat(cc).ToList();
            if (!draft)
            {
                if (recipients.Count == 0) return Ok(SendResult("No recipients"));
                var bad = recipients.Where(p => !MailState.IsValidAddress(p.Value) || S.IsLocalDomain(p.Value) && S.Account(p.Value) == null).Select(p => p.Value).ToList();
                if (bad.Count > 0) return Ok(SendResult("Invalid address: " + string.Join(", ", bad)));
            }
            long now = Now;
            var m = new Message
            {
                FolderId = draft ? FolderIds.Drafts : FolderIds.Sent, Date = now, From = a.FullAddress,
                To = MailState.JoinAddresses(to), Cc = MailState.JoinAddresses(cc),
                Subject = r.F("Subject") ?? "", Text = r.F("Body") ?? "", Priority = r.F("Priority") == "1" ? 1 : 3,
                Attachments = ctx?.Attachments.Select(f => f.Copy()).ToList() ?? new List<Attachment>()
            };
            var old = a.Message(r.Q("draft_msg") ?? "");
            if (old != null && old.FolderId != FolderIds.Drafts) old = null;
            if (ctx != null) S.Compose.Remove(ctx.Id);
            if (draft && old != null)
            {
                // A draft saved again keeps its id, so the client's reference to it stays valid.
                old.To = m.To; old.Cc = m.Cc; old.Subject = m.Subject; old.Text = m.Text; old.Html = null;
                old.Priority = m.Priority; old.Attachments = m.Attachments;
                return Ok(SendResult(""));
            }
            m.Id = S.NewMessageId(now);
            m.MessageIdHeader = "<" + m.Id + "@" + MailState.DomainOf(a.Email) + ">";
            a.Messages.Add(m);
            if (draft) return Ok(SendResult(""));

            if (old != null) a.Messages.Remove(old);
            var re = a.Message(r.Q("re_msg") ?? "");
            if (re != null) re.Replied = true;
            var fwd = a.Message(r.Q("fwd_msg") ?? "");
            if (fwd != null) fwd.Forwarded = true;
            foreach (var p in recipients.GroupBy(p => p.Value.ToLowerInvariant()).Select(g => g.First()))
            {
                var contact = a.Contacts.FirstOrDefault(x => string.Equals(x.Email, p.Value, StringComparison.OrdinalIgnoreCase));
                if (contact != null) contact.Priority++;
                else a.Contacts.Add(new Contact { Email = p.Value, Name = p.Key, Nick = p.Value.Split('@')[0], Priority = 1 });
                var rcpt = S.Account(p.Value);
                if (rcpt != null) Deliver(rcpt, m, a.Email);
            }
            return Ok(SendResult(""));
        }

        private void Deliver(Account rcpt, Message sent, string sender)
        {
            var copy = new Message
            {
                Id = S.NewMessageId(sent.Date), MessageIdHeader = sent.MessageIdHeader, Date = sent.Date,
                FolderId = rcpt.SpamSenders.Contains(sender) ? FolderIds.Spam : FolderIds.Inbox, Unread = true,
                From = sent.From, To = sent.To, Cc = sent.Cc, Subject = sent.Subject, Text = sent.Text, Priority = sent.Priority,
                Attachments = sent.Attachments.Select(f => f.Copy()).ToList()
            };
            rcpt.Messages.Add(copy);
            foreach (var sub in S.PushSubscriptions.Where(p => p.Account == rcpt.Email))
                S.PushEvents.Add(new PushEvent { Account = rcpt.Email, Token = sub.Token, From = sender, Subject = copy.Subject, FolderId = copy.FolderId, MessageId = copy.Id });
        }
    }
}
