// Stand-in for Silverlight's System.Net.HttpUtility: hands on to System.Net.WebUtility.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string HtmlDecode(string html) { return WebUtility.HtmlDecode(html); }
        public static string HtmlEncode(string html) { return WebUtility.HtmlEncode(html); }
        public static string UrlDecode(string url) { return WebUtility.UrlDecode(url); }
        public static string UrlEncode(string url) { return WebUtility.UrlEncode(url); }
    }
}
