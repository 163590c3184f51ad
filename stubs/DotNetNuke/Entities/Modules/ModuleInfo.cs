// Stand-in for the host platform's module instance (DotNetNuke): a plain in-memory record.
namespace DotNetNuke.Entities.Modules
{
    public class ModuleInfo
    {
        public int ModuleID { get; set; } = -1;

        public int TabID { get; set; } = -1;
    }
}
