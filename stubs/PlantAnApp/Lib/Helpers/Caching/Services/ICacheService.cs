// Stand-in for the application framework's cache service (PlantAnApp), on the host stand-in's
// data cache.
using DotNetNuke.Common.Utilities;

namespace PlantAnApp.Lib.Helpers.Caching.Services
{
    public interface ICacheService
    {
        void Clear(string key);

        void ClearCache();
    }

    public class CacheService : ICacheService
    {
        public void Clear(string key)
        {
            DataCache.RemoveCache(key);
        }

        public void ClearCache()
        {
            DataCache.ClearCache();
        }
    }
}
