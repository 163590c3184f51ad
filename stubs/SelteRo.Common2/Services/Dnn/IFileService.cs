// Stand-in for the shared services library's file service (SelteRo.Common2), on the host
// stand-in's file registry: a file is named by a physical path or its path in the portal's home
// folder (Portals/<id> of the site folder).
using System.IO;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IFileService
    {
        /// <summary>
        /// The file, or null when it does not exist.
        /// </summary>
        IFileInfo GetFile(string path, PortalSettings portal);

        IFileInfo GetFile2(string path, IPortalSettings portalSettings);
    }

    public class FileService : IFileService
    {
        public IFileInfo GetFile(string path, PortalSettings portal)
        {
            return GetFile2(path, portal);
        }

        public IFileInfo GetFile2(string path, IPortalSettings portalSettings)
        {
            var physicalPath = Path.IsPathRooted(path) ? path : Path.Combine(FileManager.PortalMapPath(portalSettings?.PortalId ?? 0), path.TrimStart('/', '\\'));
            return FileManager.Instance.GetFile(physicalPath);
        }
    }
}
