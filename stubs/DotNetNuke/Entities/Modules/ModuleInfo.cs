// Stand-in for the host platform's module instance (DotNetNuke): a plain in-memory record.
using System;

namespace DotNetNuke.Entities.Modules
{
    public class ModuleInfo
    {
        public int ModuleID { get; set; } = -1;

        public int TabID { get; set; } = -1;

        public int PortalID { get; set; } = -1;

        public Guid UniqueId { get; set; }

        public bool IsDeleted { get; set; }
    }
}
