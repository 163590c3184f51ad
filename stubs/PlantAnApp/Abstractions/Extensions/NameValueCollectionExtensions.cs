// Stand-in for the application framework's collection helpers (PlantAnApp).
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace PlantAnApp.Abstractions.Extensions
{
    public static class NameValueCollectionExtensions
    {
        /// <summary>
        /// The values as a URL-encoded query, without "?".
        /// </summary>
        public static string ToQueryString(this NameValueCollection values)
        {
            return string.Join("&", values.AllKeys.SelectMany(key => values.GetValues(key).Select(value => HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(value))));
        }
    }
}
