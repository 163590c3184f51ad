// Stand-in for the application framework's collection helpers (PlantAnApp).
using System.Collections.Specialized;
using System.Web;

namespace PlantAnApp.Lib.Helpers.Types.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// An empty collection whose ToString() writes it as a URL-encoded query string.
        /// </summary>
        public static NameValueCollection NewAsQueryString()
        {
            return HttpUtility.ParseQueryString("");
        }
    }
}
