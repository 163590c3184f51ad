// Stand-in for the shared services library's file service (SelteRo.Common2): a file is named by
// its path in the portal's home folder (Portals/<id> of the site folder).
using System.IO;
using System.Web;
using DotNetNuke.Common;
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
    }

    public class FileService : IFileService
    {
        public IFileInfo GetFile(string path, PortalSettings portal)
        {
            var home = Path.Combine(Globals.ApplicationMapPath, "Portals", (portal?.PortalId ?? 0).ToString());
            var physicalPath = Path.Combine(home, path.TrimStart('/', '\\'));
            if (!File.Exists(physicalPath))
            {
                return null;
            }

            return new DotNetNuke.Services.FileSystem.FileInfo
            {
                FileName = Path.GetFileName(physicalPath),
                ContentType = MimeMapping.GetMimeMapping(physicalPath),
                PhysicalPath = physicalPath
            };
        }
    }
}
