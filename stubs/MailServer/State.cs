// Stand-in for the web mail service, written for the Telderia project: the state it holds in memory and its seed file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telderia.Stubs.MailServer
{
    public static class FolderIds
    {
        public const string Inbox = "0", Sent = "500000", Drafts = "500001", Spam = "950", Trash = "500002";
    }

    public sealed class Folder
    {
        public string Id, Name, Password;
        public bool IsLocked => !string.IsNullOrEmpty(Password);
    }

    public sealed class Attachment
    {
        public string FileId, Name, ContentType, Cid;
        public byte[] Data = new byte[0];
        /// <summary>Files inside a winmail.dat; such an attachment is listed as its parts.</summary>
        public List<Attachment> TnefParts;
        public Attachment Copy() => new Attachment { FileId = FileId, Name = Name, ContentType = ContentType, Cid = Cid, Data = Data, TnefParts = TnefParts?.Select(p => p.Copy()).ToList() };
    }

    public sealed class Message
    {
        public string Id, FolderId, MessageIdHeader;
        public bool Unread, Flagged, Replied, Forwarded;
        /// <summary>1 high, 3 normal, 5 low.</summary>
        public int Priority = 3;
        public long Date;
        /// <summary>Full addresses: "Name" &lt;addr&gt;, several joined with ", ".</summary>
        public string From = "", To = "", Cc = "", ReplyTo = "";
        public string Subject = "", Text = "", Html;
        public List<Attachment> Attachments = new List<Attachment>();
    }

    public sealed class Contact
    {
        public string Email, Name, Nick;
        public int Priority;
    }

    public sealed class Account
    {
        public string Email, Password, FirstName = "", LastName = "", Question, Answer, Sex;
        /// <summary>password, google, outlook or external (a collected IMAP/POP mailbox).</summary>
        public string Provider = "password";
        /// <summary>X-SWA-STATUS sent on login instead of a session (e.g. "803" blocked), or null.</summary>
        public string Status;
        public DateTime? Birthday;
        /// <summary>Form_Token_Sentmsg, Form_Sign_Sentmsg, ... : stable for the account's lifetime.</summary>
        public Dictionary<string, string> SignTokens = new Dictionary<string, string>();
        public List<Folder> Folders = new List<Folder>();
        public List<Message> Messages = new List<Message>();
        public List<Contact> Contacts = new List<Contact>();
        public HashSet<string> SpamSenders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public JObject Collector;

        public string DisplayName => (FirstName + " " + LastName).Trim();
        public string FullAddress => MailState.FormatAddress(DisplayName, Email);
        public Folder Folder(string id) => Folders.FirstOrDefault(f => f.Id == id);
        public Message Message(string id) => Messages.FirstOrDefault(m => m.Id == id);
    }

    public sealed class Session
    {
        public string Id, Email;
        public HashSet<string> UnlockedFolders = new HashSet<string>();
    }

    /// <summary>Attachments gathered for one message being written (uploads, forwarded files).</summary>
    public sealed class ComposeContext
    {
        public string Id, Email, SourceId;
        public List<Attachment> Attachments = new List<Attachment>();
    }

    public sealed class PushSubscription
    {
        public string Account, DeviceId, Token, Mpop;
        public JObject Settings;
    }

    /// <summary>A toast the service would have sent to a device for a new message.</summary>
    public sealed class PushEvent
    {
        public string Account, Token, From, Subject, FolderId, MessageId;
    }

    public sealed class Captcha
    {
        public string Bucket, ImageId, Answer;
        public byte[] Image;
    }

    public sealed class MailState
    {
        /// <summary>Held while a request is served; take it too when reading from another thread.</summary>
        public readonly object Sync = new object();
        public readonly List<string> Domains = new List<string>();
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        public readonly Dictionary<string, ComposeContext> Compose = new Dictionary<string, ComposeContext>();
        public readonly List<PushSubscription> PushSubscriptions = new List<PushSubscription>();
        public readonly List<PushEvent> PushEvents = new List<PushEvent>();
        /// <summary>Sign-up captchas by image id.</summary>
        public readonly Dictionary<string, Captcha> Captchas = new Dictionary<string, Captcha>();
        /// <summary>Answer of the last login-side captcha image (captcha.example/c/2), or null.</summary>
        public string SwaCaptchaAnswer;
        public int DomainSettingsFailures;
        /// <summary>One-use and short-lived tokens: external viewer, browser SSO, OAuth codes/tokens, auth URIs.</summary>
        public readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        private long _seq;

        public static readonly string[] DefaultDomains = { "webpost.example", "alpha.example", "beta.example", "gamma.example", "delta.example", "corp.alpha.example" };

        public Account Account(string email) => email != null && Accounts.TryGetValue(email.Trim(), out var a) ? a : null;
        public bool IsLocalDomain(string email) => Domains.Contains(DomainOf(email), StringComparer.OrdinalIgnoreCase);

        public static string NewToken(int bytes = 16) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        /// <summary>20 digits: Unix seconds then a counter, so string order is date order.</summary>
        public string NewMessageId(long date) => date.ToString("D10") + (++_seq).ToString("D10");
        public string NewFileId() => "F" + (++_seq);

        public Account CreateAccount(string email, string password)
        {
            var a = new Account { Email = email.Trim().ToLowerInvariant(), Password = password };
            foreach (var k in new[] { "Sentmsg", "Movemsg", "Bouncemsg" })
            {
                a.SignTokens["Form_Token_" + k] = NewToken(8);
                a.SignTokens["Form_Sign_" + k] = NewToken(8);
            }
            a.Folders.Add(new Folder { Id = FolderIds.Inbox, Name = "Inbox" });
            a.Folders.Add(new Folder { Id = FolderIds.Sent, Name = "Sent" });
            a.Folders.Add(new Folder { Id = FolderIds.Drafts, Name = "Drafts" });
            a.Folders.Add(new Folder { Id = FolderIds.Spam, Name = "Spam" });
            a.Folders.Add(new Folder { Id = FolderIds.Trash, Name = "Trash" });
            Accounts[a.Email] = a;
            return a;
        }

        public Session NewSession(Account a)
        {
            var s = new Session { Id = NewToken(), Email = a.Email };
            Sessions[s.Id] = s;
            return s;
        }

        // ---- addresses ----

        private static readonly Regex AddrRx = new Regex(@"^[^@\s<>"",;]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$");
        public static bool IsValidAddress(string a) => a != null && AddrRx.IsMatch(a);
        public static string DomainOf(string email) => email == null || email.IndexOf('@') < 0 ? "" : email.Substring(email.LastIndexOf('@') + 1).ToLowerInvariant();
        public static string FormatAddress(string name, string addr) => string.IsNullOrEmpty(name) ? addr : "\"" + name.Replace("\"", "") + "\" <" + addr + ">";

        /// <summary>Splits "A" &lt;a@x&gt;; b@y, ... on ';' and ',' outside quotes into (name, address).</summary>
        public static List<KeyValuePair<string, string>> ParseAddresses(string list)
        {
            var result = new List<KeyValuePair<string, string>>();
            var cur = new StringBuilder();
            bool quoted = false;
            foreach (var ch in (list ?? "") + ";")
            {
                if (ch == '"') quoted = !quoted;
                if ((ch == ';' || ch == ',') && !quoted)
                {
                    var item = cur.ToString().Trim();
                    cur.Clear();
                    if (item.Length == 0) continue;
                    int lt = item.LastIndexOf('<'), gt = item.LastIndexOf('>');
                    if (lt >= 0 && gt > lt)
                        result.Add(new KeyValuePair<string, string>(item.Substring(0, lt).Trim().Trim('"').Trim(), item.Substring(lt + 1, gt - lt - 1).Trim()));
                    else
                        result.Add(new KeyValuePair<string, string>("", item.Trim('"')));
                    continue;
                }
                cur.Append(ch);
            }
            return result;
        }

        public static string JoinAddresses(IEnumerable<KeyValuePair<string, string>> list) => string.Join(", ", list.Select(p => FormatAddress(p.Key, p.Value)));

        // ---- seed ----

        public void LoadSeed(string file)
        {
            var seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(file)) ?? new Seed();
            Domains.AddRange(seed.Domains ?? DefaultDomains.ToList());
            foreach (var sa in seed.Accounts ?? new List<SeedAccount>())
            {
                var a = CreateAccount(sa.Email, sa.Password);
                a.FirstName = sa.FirstName ?? "";
                a.LastName = sa.LastName ?? "";
                a.Provider = sa.Provider ?? "password";
                a.Status = sa.Status;
                foreach (var f in sa.Folders ?? new List<SeedFolder>())
                    a.Folders.Add(new Folder { Id = f.Id ?? (a.Folders.Count - 4).ToString(), Name = f.Name, Password = f.Password });
                foreach (var c in sa.Contacts ?? new List<SeedContact>())
                    a.Contacts.Add(new Contact { Email = c.Email, Name = c.Name ?? "", Nick = c.Nick ?? c.Email.Split('@')[0], Priority = c.Priority ?? 1 });
                foreach (var m in (sa.Messages ?? new List<SeedMessage>()).OrderBy(m => m.Date ?? DateTimeOffset.UtcNow))
                {
                    var folder = a.Folders.FirstOrDefault(f => f.Id == m.Folder || string.Equals(f.Name, m.Folder, StringComparison.OrdinalIgnoreCase))
                                 ?? throw new InvalidDataException("seed: no folder '" + m.Folder + "' for " + a.Email);
                    long date = (m.Date ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
                    var msg = new Message
                    {
                        Id = NewMessageId(date), FolderId = folder.Id, Date = date,
                        From = m.From ?? a.FullAddress, To = m.To ?? a.FullAddress, Cc = m.Cc ?? "", ReplyTo = m.ReplyTo ?? "",
                        Subject = m.Subject ?? "", Text = m.Text, Html = m.Html,
                        Unread = m.Unread ?? false, Flagged = m.Flagged ?? false, Replied = m.Replied ?? false, Forwarded = m.Forwarded ?? false,
                        Priority = m.Priority ?? 3,
                        Attachments = (m.Attachments ?? new List<SeedAttachment>()).Select(ToAttachment).ToList()
                    };
                    msg.MessageIdHeader = "<" + msg.Id + "@" + DomainOf(a.Email) + ">";
                    if (msg.Text == null) msg.Text = HtmlToText(msg.Html ?? "");
                    a.Messages.Add(msg);
                }
            }
        }

        private Attachment ToAttachment(SeedAttachment s) => new Attachment
        {
            FileId = NewFileId(), Name = s.Name, Cid = s.Cid,
            ContentType = s.ContentType ?? GuessType(s.Name),
            Data = s.Base64 != null ? Convert.FromBase64String(s.Base64) : Encoding.UTF8.GetBytes(s.Text ?? ""),
            TnefParts = s.Tnef?.Select(ToAttachment).ToList()
        };

        public static string GuessType(string name)
        {
            switch (Path.GetExtension(name ?? "").ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".txt": return "text/plain";
                case ".htm": case ".html": return "text/html";
                case ".pdf": return "application/pdf";
                case ".doc": return "application/msword";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xls": return "application/vnd.ms-excel";
                case ".zip": return "application/zip";
                case ".mp3": return "audio/mpeg";
                case ".mp4": return "video/mp4";
                case ".dat": return "application/ms-tnef";
                default: return "application/octet-stream";
            }
        }

        public static string HtmlToText(string html)
        {
            var t = Regex.Replace(html, @"<(br|/p|/div|/tr|/li)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<(script|style)\b.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            t = Regex.Replace(t, "<[^>]*>", "");
            return System.Net.WebUtility.HtmlDecode(t).Trim();
        }

#pragma warning disable CS0649 // seed fields are filled by the JSON reader
        internal sealed class Seed
        {
            public List<string> Domains;
            public List<SeedAccount> Accounts;
        }

        internal sealed class SeedAccount
        {
            public string Email, Password, FirstName, LastName, Provider, Status;
            public List<SeedFolder> Folders;
            public List<SeedContact> Contacts;
            public List<SeedMessage> Messages;
        }

        internal sealed class SeedFolder { public string Id, Name, Password; }
        internal sealed class SeedContact { public string Email, Name, Nick; public int? Priority; }

        internal sealed class SeedMessage
        {
            public string Folder = FolderIds.Inbox, From, To, Cc, ReplyTo, Subject, Text, Html;
            public DateTimeOffset? Date;
            public bool? Unread, Flagged, Replied, Forwarded;
            public int? Priority;
            public List<SeedAttachment> Attachments;
        }

        internal sealed class SeedAttachment
        {
            public string Name, ContentType, Text, Base64, Cid;
            public List<SeedAttachment> Tnef;
        }
#pragma warning restore CS0649
    }
}
