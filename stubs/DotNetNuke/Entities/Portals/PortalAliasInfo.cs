// Stand-in for the host platform's portal alias (DotNetNuke): a plain in-memory record.
namespace DotNetNuke.Entities.Portals
{
    public class PortalAliasInfo
    {
        public int PortalAliasId { get; set; } = -1;

        public int PortalID { get; set; } = -1;

        public string HttpAlias { get; set; }
    }
}
