// Stand-in for the shared services library's portal service (SelteRo.Common2), on the host
// stand-in's portal store.
using System.Web;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IPortalService
    {
        PortalSettings GetCurrentPortal(HttpContext context);

        PortalAliasInfo GetCurrentPortalAliasInfo(int portalId);

        IPortalSettings GetCurrentSettings();
    }

    public class PortalService : IPortalService
    {
        /// <summary>
        /// The portal whose alias is the request's host name; null when none is.
        /// </summary>
        public PortalSettings GetCurrentPortal(HttpContext context)
        {
            return PortalController.FromRequest(context);
        }

        public PortalAliasInfo GetCurrentPortalAliasInfo(int portalId)
        {
            return new PortalSettings(portalId).GetPortalAlias();
        }

        public IPortalSettings GetCurrentSettings()
        {
            return PortalController.Instance.GetCurrentSettings();
        }
    }
}
