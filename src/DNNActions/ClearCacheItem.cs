/*
 * Clears cached DNN data when run as an action. It either wipes the whole data cache, or clears
 * tab caches, then portal caches, then a single keyed item in the injected cache service. Portal
 * IDs come from one delimited string. When that string yields no IDs, tab and portal clearing fall
 * back to the portal of the current context. Execute returns null on every path.
 */
using System;
using System.Collections.Generic;
using DotNetNuke.Common.Utilities;
using SelteRo.Common2.IoC;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Caching.Services;
using System.Linq;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.DNNActions
{
    public class ClearCacheItem : IoCInjectable, IActionImpl
    {
        [IoCService]
        private ICacheService CacheService { get; set; }
        
        [ActionParameter]
        public bool ClearAllCache { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string PortalIds { get; set; }

        [ActionParameter]
        public bool ClearTabsCache { get; set; }

        [ActionParameter]
        public bool ClearPortalsCache { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string CacheKey { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings){ }

        public IActionResult Execute(ActionContext context)
        {
            // ClearAllCache short-circuits the action, so the portal flags and CacheKey are
            // ignored whenever it is set.
            if (ClearAllCache)
            {
                DataCache.ClearCache();
                return null;
            }

            // Parsing runs before any clearing, so a malformed ID list throws before any cache
            // entry has been removed.
            var portalIds = ParsePortalIds();

            RemoveTabsCache(context, portalIds);

            RemovePortalsCache(context, portalIds);

            RemoveCacheItemByKey();
            
            return null;
        }

        private List<int> ParsePortalIds()
        {
            try
            {
                // Comma, semicolon and newline all separate IDs and empty entries are dropped, so
                // "0,,3" yields [0, 3].
                return PortalIds.SplitAndTrim(new char[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => int.Parse(id)).ToList();
            }
            catch (Exception e)
            {
                // Any parse failure, such as "abc" or a number too large for int, is rethrown as
                // an InternalException that keeps the original error as its inner exception.
                throw new InternalException("The input supplied could not be parsed as Portal IDs. Ensure that Portal IDs are valid integers separated by comma", "Error parsing Portal IDs.", e);
            }
        }
        
        private void RemoveTabsCache(ActionContext context, List<int> portalIds)
        {
            if (ClearTabsCache)
            {
                // An empty ID list means only the current context's portal is cleared.
                if (portalIds.Any())
                    foreach (var id in portalIds)
                        DataCache.ClearTabsCache(id);
                else
                    DataCache.ClearTabsCache(context.Portal.PortalId);
            }
        }
        
        private void RemovePortalsCache(ActionContext context, List<int> portalIds)
        {
            if (ClearPortalsCache)
            {
                // True is passed as the second argument of ClearPortalCache for each portal,
                // including the fallback portal below.
                if (portalIds.Any())
                    foreach (var id in portalIds)
                        DataCache.ClearPortalCache(id, true);
                else
                    DataCache.ClearPortalCache(context.Portal.PortalId, true);
            }
        }

        private void RemoveCacheItemByKey()
        {
            // A null, empty or whitespace-only key skips the keyed clear entirely.
            if (!String.IsNullOrWhiteSpace(this.CacheKey))
            {
                this.CacheService.Clear(this.CacheKey);
            }
        }
    }
}
