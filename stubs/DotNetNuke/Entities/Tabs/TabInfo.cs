// Stand-in for the host platform's page (DotNetNuke): a plain in-memory record.
namespace DotNetNuke.Entities.Tabs
{
    public class TabInfo
    {
        public int TabID { get; set; } = -1;

        public string TabName { get; set; }
    }
}
