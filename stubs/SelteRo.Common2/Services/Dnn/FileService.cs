// Stand-in for the shared services library's file service (SelteRo.Common2), on the host
// stand-in's file registry.
using System.IO;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Services.FileSystem;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IFileService
    {
        IFileInfo GetFile2(string path, IPortalSettings portalSettings);
    }

    public class FileService : IFileService
    {
        /// <summary>
        /// A physical path, or a path within the portal's folder; null when there is no such file.
        /// </summary>
        public IFileInfo GetFile2(string path, IPortalSettings portalSettings)
        {
            var physicalPath = Path.IsPathRooted(path) ? path : Path.Combine(FileManager.PortalMapPath(portalSettings.PortalId), path.TrimStart('/'));
            return FileManager.Instance.GetFile(physicalPath);
        }
    }
}
