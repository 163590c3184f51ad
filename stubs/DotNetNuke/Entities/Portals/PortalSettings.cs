// Stand-in for the host platform's portal settings (DotNetNuke): a plain in-memory record, read
// from the portal store when created for a portal id. A portal has one alias, numbered as the
// portal.
using System.Web;
using DotNetNuke.Abstractions.Portals;

namespace DotNetNuke.Entities.Portals
{
    public class PortalSettings : IPortalSettings
    {
        public PortalSettings()
        {
        }

        public PortalSettings(int portalId)
        {
            PortalId = portalId;
            var portal = PortalController.Instance.GetPortal(portalId);
            if (portal != null)
            {
                PortalName = portal.PortalName;
                AdministratorId = portal.AdministratorId;
                DefaultPortalAlias = portal.DefaultPortalAlias;
                Email = portal.Email;
                HomeTabId = portal.HomeTabId;
            }
        }

        public PortalSettings(int tabId, PortalAliasInfo portalAlias)
            : this(portalAlias.PortalID)
        {
            DefaultPortalAlias = portalAlias.HttpAlias;
        }

        /// <summary>
        /// The portal of the current request; null when there is none.
        /// </summary>
        public static PortalSettings Current => PortalController.FromRequest(HttpContext.Current);

        public int PortalId { get; set; }

        public string PortalName { get; set; }

        public int AdministratorId { get; set; } = -1;

        public string DefaultPortalAlias { get; set; }

        public string Email { get; set; }

        public string AdministratorRoleName { get; set; }

        public string CultureCode { get; set; }

        /// <summary>
        /// How visitors register: a Globals.PortalRegistrationType value.
        /// </summary>
        public int UserRegistration { get; set; }

        public int HomeTabId { get; set; } = -1;

        public int DefaultTabId { get; set; } = -1;

        /// <summary>
        /// The URL path of the portal's home folder, such as "/Portals/0/".
        /// </summary>
        public string HomeDirectory
        {
            get { return "/Portals/" + PortalId + "/"; }
        }

        public PortalAliasInfo GetPortalAlias()
        {
            return new PortalAliasInfo { PortalAliasId = PortalId, PortalID = PortalId, HttpAlias = DefaultPortalAlias };
        }
    }
}
