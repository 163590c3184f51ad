// Stand-in for the host platform's portal settings (DotNetNuke): a plain in-memory record.
namespace DotNetNuke.Entities.Portals
{
    public class PortalSettings : DotNetNuke.Abstractions.Portals.IPortalSettings
    {
        public int PortalId { get; set; }

        public string PortalName { get; set; }

        public string DefaultPortalAlias { get; set; }

        public string AdministratorRoleName { get; set; }
    }
}
