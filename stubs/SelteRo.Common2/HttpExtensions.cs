// Stand-in for the shared services library's HTTP helpers (SelteRo.Common2).
using System;
using System.Net;
using System.Net.Http;
using System.Web;

namespace SelteRo.Common2
{
    public static class HttpExtensions
    {
        /// <summary>
        /// Sends the container's cookies for the URL with the request.
        /// </summary>
        public static void AddCookies(this HttpRequestMessage request, CookieContainer container, string url)
        {
            var header = container.GetCookieHeader(new Uri(url));
            if (!string.IsNullOrEmpty(header))
            {
                request.Headers.Add("Cookie", header);
            }
        }

        /// <summary>
        /// The incoming cookie as a cookie for the given host.
        /// </summary>
        public static Cookie Convert2NetCookie(this HttpCookie cookie, string domain)
        {
            return new Cookie(cookie.Name, cookie.Value, string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path, domain)
            {
                Expires = cookie.Expires,
                HttpOnly = cookie.HttpOnly,
                Secure = cookie.Secure
            };
        }
    }
}
