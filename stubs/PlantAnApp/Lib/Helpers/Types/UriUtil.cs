// Stand-in for the application framework's URL helpers (PlantAnApp).
using System;
using System.Collections.Specialized;
using System.Web;

namespace PlantAnApp.Lib.Helpers.Types
{
    public static class UriUtil
    {
        /// <summary>
        /// The query of a URL, without "?" and fragment; empty when it has none.
        /// </summary>
        public static string GetQuery(string url)
        {
            var query = (url ?? "").Split('#')[0];
            var start = query.IndexOf('?');
            return start < 0 ? "" : query.Substring(start + 1);
        }

        /// <summary>
        /// The values of a query, or of the query of a URL.
        /// </summary>
        public static NameValueCollection ParseQuery(string queryOrUrl)
        {
            var query = queryOrUrl != null && queryOrUrl.Contains("?") ? GetQuery(queryOrUrl) : queryOrUrl;
            return HttpUtility.ParseQueryString(query ?? "");
        }

        public static string AppendQuery(string url, string query)
        {
            query = (query ?? "").TrimStart('?', '&');
            return query.Length == 0 ? url : url + (url.Contains("?") ? "&" : "?") + query;
        }

        /// <summary>
        /// The path, query and fragment of an absolute URL; a relative URL as it is.
        /// </summary>
        public static string ToRelativeUrl(string url)
        {
            return IsAbsolute(url, out var uri) ? uri.PathAndQuery + uri.Fragment : url;
        }

        /// <summary>
        /// A relative URL on the host of the current request ("localhost" outside one).
        /// </summary>
        public static string ToAbsoluteUrl(string url)
        {
            if (IsAbsolute(url, out _))
            {
                return url;
            }

            var site = HttpContext.Current?.Request.Url ?? new Uri("http://localhost/");
            return new Uri(site, url).ToString();
        }

        private static bool IsAbsolute(string url, out Uri uri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http");
        }
    }
}
