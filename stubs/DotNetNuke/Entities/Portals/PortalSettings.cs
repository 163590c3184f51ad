// Stand-in for the host platform's portal settings (DotNetNuke): a plain in-memory record.
namespace DotNetNuke.Entities.Portals
{
    public class PortalSettings
    {
        public int PortalId { get; set; }

        public string PortalName { get; set; }
    }
}
