// Stand-in for the host platform's data cache (DotNetNuke), on an in-memory cache. Keys start with
// the portal id, so a portal's entries can be cleared together; its pages are under "<id>:Tabs".
using System.Linq;
using System.Runtime.Caching;

namespace DotNetNuke.Common.Utilities
{
    public static class DataCache
    {
        private static readonly MemoryCache Cache = new MemoryCache("DataCache");

        internal static string UserCacheKey(int portalId, string username)
        {
            return portalId + ":User:" + username?.ToLowerInvariant();
        }

        public static T GetCache<T>(string cacheKey) where T : class
        {
            return Cache.Get(cacheKey) as T;
        }

        public static void SetCache(string cacheKey, object value)
        {
            Cache.Set(cacheKey, value, ObjectCache.InfiniteAbsoluteExpiration);
        }

        public static void ClearUserCache(int portalId, string username)
        {
            Cache.Remove(UserCacheKey(portalId, username));
        }

        public static void RemoveCache(string cacheKey)
        {
            Cache.Remove(cacheKey);
        }

        /// <summary>
        /// cascade is ignored in this stub, and every key starting with the portal id and a colon
        /// goes; DotNetNuke clears a wider set of entries only when cascade is set.
        /// </summary>
        public static void ClearPortalCache(int portalId, bool cascade)
        {
            RemoveStartingWith(portalId + ":");
        }

        public static void ClearTabsCache(int portalId)
        {
            RemoveStartingWith(portalId + ":Tabs");
        }

        public static void ClearCache()
        {
            RemoveStartingWith("");
        }

        private static void RemoveStartingWith(string prefix)
        {
            foreach (var key in Cache.Select(entry => entry.Key).Where(key => key.StartsWith(prefix)).ToList())
            {
                Cache.Remove(key);
            }
        }
    }
}
