// Stand-in for the host platform's portal (DotNetNuke): a plain in-memory record.
namespace DotNetNuke.Entities.Portals
{
    public class PortalInfo
    {
        public int PortalId { get; set; } = -1;

        public int PortalID => PortalId;

        public string PortalName { get; set; }

        public int AdministratorId { get; set; } = -1;

        public string Email { get; set; }

        public int HomeTabId { get; set; } = -1;

        /// <summary>
        /// The host name (and port) requests for the portal come in on, such as "localhost:8080".
        /// </summary>
        public string DefaultPortalAlias { get; set; }
    }
}
