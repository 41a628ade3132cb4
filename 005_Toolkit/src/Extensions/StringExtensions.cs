/*
 * Parses and checks mail address strings. ExtractEmail and ExtractNick split text like "Name
 * <addr>" at its last angle brackets, and IsValidEmail and ExtractEmailNickPair build on
 * ExtractEmail. EmailRegex is shared: IsValidEmail uses it to test one address, and GetEmails uses
 * it to scan free text. ParseEmailList splits recipient lists with a scan that tracks quotes,
 * ParseUriParams reads query strings, and Replace swaps a set of characters for a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Toolkit.Extensions
{
    /// <summary>
    /// Helpers for address strings such as "\"Name\" &lt;a@b.c&gt;" and lists of them.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Needs one '@' and a '.' after it, with no whitespace, brackets, quotes or separators in
        /// any part; it is not anchored, so a single-address check must compare the match length.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(@"[^@\s<>""',;:()\[\]]+@[^@\s<>""',;:()\[\]]+\.[^@\s<>""',;:()\[\]]+");

        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The address inside the angle brackets, or the whole text trimmed of quotes.
        /// </summary>
        public static string ExtractEmail(this string address)
        {
            if (address == null)
            {
                return string.Empty;
            }

            var start = address.LastIndexOf('<');
            var end = address.LastIndexOf('>');
            if (start >= 0 && end > start)
            {
                return address.Substring(start + 1, end - start - 1).Trim();
            }

            return address.Trim().Trim('"').Trim();
        }

        /// <summary>
        /// The display name before the angle brackets; without one, the address when
        /// useEmailIfNoNick is set, else an empty string.
        /// </summary>
        public static string ExtractNick(this string address, bool useEmailIfNoNick)
        {
            if (address == null)
            {
                return string.Empty;
            }

            var start = address.LastIndexOf('<');
            var nick = start > 0 ? address.Substring(0, start).Trim().Trim('"').Trim() : string.Empty;
            if (nick.Length == 0 && useEmailIfNoNick)
            {
                return address.ExtractEmail();
            }

            return nick;
        }

        /// <summary>
        /// [address, display name], or null when the text holds no valid address.
        /// </summary>
        public static string[] ExtractEmailNickPair(this string address, bool useEmailIfNoNick)
        {
            var email = address.ExtractEmail();
            if (!email.IsValidEmail())
            {
                return null;
            }

            return new[] { email, address.ExtractNick(useEmailIfNoNick) };
        }

        public static bool IsValidEmail(this string address)
        {
            var email = address.ExtractEmail();
            var match = EmailRegex.Match(email);
            return match.Success && match.Length == email.Length;
        }

        /// <summary>
        /// Every address found in a text.
        /// </summary>
        public static IEnumerable<string> GetEmails(this string text)
        {
            // Distinct drops repeated addresses with an exact, case-sensitive comparison, and
            // ToList runs the search right away.
            return text == null
                ? Enumerable.Empty<string>()
                : EmailRegex.Matches(text).Cast<Match>().Select(m => m.Value).Distinct().ToList();
        }

        /// <summary>
        /// Splits a recipient list at ';' and ',' outside quotes; empty entries are dropped.
        /// </summary>
        public static List<string> ParseEmailList(this string list)
        {
            var result = new List<string>();
            if (list == null)
            {
                return result;
            }

            var current = new StringBuilder();
            var quoted = false;
            foreach (var c in list)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }

                if (!quoted && (c == ';' || c == ','))
                {
                    AddTrimmed(result, current);
                    continue;
                }

                current.Append(c);
            }

            // Flushes the last entry, because the list need not end with a separator.
            AddTrimmed(result, current);
            return result;
        }

        /// <summary>
        /// The query after '?' as name/value pairs, values unescaped.
        /// </summary>
        public static Dictionary<string, string> ParseUriParams(this string uri)
        {
            var result = new Dictionary<string, string>();
            // Without '?', the whole string is read as the query.
            var query = uri.Contains("?") ? uri.Substring(uri.IndexOf('?') + 1) : uri;
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = pair.IndexOf('=');
                var name = index < 0 ? pair : pair.Substring(0, index);
                // A repeated name keeps its last value, and a name without '=' maps to an empty
                // string; only values are unescaped.
                result[name] = index < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(index + 1));
            }

            return result;
        }

        public static string Replace(this string value, char[] chars, string replacement)
        {
            if (value == null)
            {
                return null;
            }

            var builder = new StringBuilder();
            foreach (var c in value)
            {
                // Each matching character is replaced by the whole replacement string, so several
                // characters can become one longer string.
                if (chars.Contains(c))
                {
                    builder.Append(replacement);
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        private static void AddTrimmed(List<string> result, StringBuilder current)
        {
            var item = current.ToString().Trim();
            if (item.Length > 0)
            {
                result.Add(item);
            }

            // Clearing lets the same builder collect the next entry.
            current.Clear();
        }
    }
}
