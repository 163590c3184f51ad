// Stand-in for the host platform's page store (DotNetNuke): pages kept in memory and handed out
// from the data cache, one entry per portal.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Framework;

namespace DotNetNuke.Entities.Tabs
{
    public interface ITabController
    {
        int AddTab(TabInfo tab);

        TabInfo GetTab(int tabId, int portalId);

        TabInfo GetTab(int tabId, int portalId, bool ignoreCache);

        Dictionary<int, TabInfo> GetTabsByPortal(int portalId);
    }

    public class TabController : ServiceLocator<ITabController, TabController>, ITabController
    {
        private static readonly ConcurrentDictionary<int, TabInfo> Tabs = new ConcurrentDictionary<int, TabInfo>();
        private static int lastId;

        /// <summary>
        /// A translation (with DefaultLanguageTab set) joins its default page's LocalizedTabs.
        /// </summary>
        public int AddTab(TabInfo tab)
        {
            tab.TabID = Interlocked.Increment(ref lastId);
            if (tab.DefaultLanguageTab != null)
            {
                tab.LocalizedTabs = tab.DefaultLanguageTab.LocalizedTabs;
                tab.LocalizedTabs[tab.CultureCode] = tab;
            }

            Tabs[tab.TabID] = tab;
            DataCache.ClearTabsCache(tab.PortalID);
            return tab.TabID;
        }

        /// <summary>
        /// The page when it belongs to the portal; null otherwise.
        /// </summary>
        public TabInfo GetTab(int tabId, int portalId)
        {
            return GetTabsByPortal(portalId).TryGetValue(tabId, out var tab) ? tab : null;
        }

        public TabInfo GetTab(int tabId, int portalId, bool ignoreCache)
        {
            var tab = ignoreCache ? Find(tabId) : GetTab(tabId, portalId);
            return tab?.PortalID == portalId ? tab : null;
        }

        public Dictionary<int, TabInfo> GetTabsByPortal(int portalId)
        {
            var key = portalId + ":Tabs";
            var tabs = DataCache.GetCache<Dictionary<int, TabInfo>>(key);
            if (tabs == null)
            {
                tabs = Tabs.Values.Where(t => t.PortalID == portalId).ToDictionary(t => t.TabID);
                DataCache.SetCache(key, tabs);
            }

            return tabs;
        }

        /// <summary>
        /// The id of the portal's page with the path, in the culture when it has a page of its
        /// own there; -1 when there is none.
        /// </summary>
        public static int GetTabByTabPath(int portalId, string tabPath, string cultureCode)
        {
            return Tabs.Values.Where(t => t.PortalID == portalId && string.Equals(t.TabPath, tabPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(t => string.Equals(t.CultureCode, cultureCode, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault()?.TabID ?? -1;
        }

        internal static TabInfo Find(int tabId)
        {
            return Tabs.TryGetValue(tabId, out var tab) ? tab : null;
        }
    }
}
