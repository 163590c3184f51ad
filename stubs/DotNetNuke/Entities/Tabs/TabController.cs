// Stand-in for the host platform's page store (DotNetNuke): pages kept in memory and handed out
// from the data cache, one entry per portal.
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
            var key = portalId + ":Tabs";
            var tabs = DataCache.GetCache<Dictionary<int, TabInfo>>(key);
            if (tabs == null)
            {
                tabs = Tabs.Values.Where(t => t.PortalID == portalId).ToDictionary(t => t.TabID);
                DataCache.SetCache(key, tabs);
            }

            return tabs.TryGetValue(tabId, out var tab) ? tab : null;
        }

        internal static TabInfo Find(int tabId)
        {
            return Tabs.TryGetValue(tabId, out var tab) ? tab : null;
        }
    }
}
