// Stand-in for the shared services library's page URL service (SelteRo.Common2), on the host
// stand-in's page URLs.
using DotNetNuke.Common;

namespace SelteRo.Common2.Services.Dnn
{
    public interface INavigationService
    {
        string NavigateURL(int tabId);
    }

    public class NavigationService : INavigationService
    {
        public string NavigateURL(int tabId)
        {
            return Globals.NavigateURL(tabId);
        }
    }
}
