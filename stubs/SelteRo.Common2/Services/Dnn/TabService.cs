// Stand-in for the shared services library's page service (SelteRo.Common2), on the host
// stand-in's page store.
using DotNetNuke.Entities.Tabs;

namespace SelteRo.Common2.Services.Dnn
{
    public interface ITabService
    {
        TabInfo GetTab(int tabId, int portalId, bool ignoreCache);

        /// <summary>
        /// The id of the page with the path, such as "//Reset"; -1 when there is none.
        /// </summary>
        int GetTabByTabPath(int portalId, string tabPath, string cultureCode);
    }

    public class TabService : ITabService
    {
        public TabInfo GetTab(int tabId, int portalId, bool ignoreCache)
        {
            return TabController.Instance.GetTab(tabId, portalId, ignoreCache);
        }

        public int GetTabByTabPath(int portalId, string tabPath, string cultureCode)
        {
            return TabController.GetTabByTabPath(portalId, tabPath, cultureCode);
        }
    }
}
