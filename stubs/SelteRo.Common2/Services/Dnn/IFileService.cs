// Stand-in for the shared services library's file service (SelteRo.Common2), on the host
// stand-in's file registry: a file is named by its id, a physical path or its path in the
// portal's home folder (Portals/<id> of the site folder), and must be a file of that portal.
using System;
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

        /// <summary>
        /// Writes the content into the folder (its id or path); an existing file of the same
        /// name is replaced, unless duplicates is "Rename" (a number is added to the name) or
        /// "Fail".
        /// </summary>
        IFileInfo WriteFile(PortalSettings portal, string fileName, string folder, string duplicates, Stream content);

        /// <summary>
        /// A missing file is no error; a missing folder throws DirectoryNotFoundException.
        /// </summary>
        void DeleteFile(string path, PortalSettings portal);
    }

    public class FileService : IFileService
    {
        public IFileInfo GetFile(string path, PortalSettings portal)
        {
            return GetFile2(path, portal);
        }

        public IFileInfo GetFile2(string path, IPortalSettings portalSettings)
        {
            var portalId = portalSettings?.PortalId ?? 0;
            var file = int.TryParse(path, out var fileId) ? FileManager.Instance.GetFile(fileId) : FileManager.Instance.GetFile(MapPath(path, portalId));
            return file?.PortalId == portalId ? file : null;
        }

        public IFileInfo WriteFile(PortalSettings portal, string fileName, string folder, string duplicates, Stream content)
        {
            var folderInfo = int.TryParse(folder, out var folderId) ? FolderManager.Instance.GetFolder(folderId) : FolderManager.Instance.GetFolder(portal.PortalId, folder);
            if (folderInfo?.PortalID != portal.PortalId)
            {
                throw new DirectoryNotFoundException("Folder '" + folder + "' was not found in the portal.");
            }

            var name = fileName;
            for (var n = 1; File.Exists(Path.Combine(folderInfo.PhysicalPath, name)) && !string.IsNullOrEmpty(duplicates); n++)
            {
                if (duplicates.Equals("Fail", StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("File '" + folderInfo.FolderPath + name + "' already exists.");
                }

                if (!duplicates.Equals("Rename", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                name = Path.GetFileNameWithoutExtension(fileName) + "(" + n + ")" + Path.GetExtension(fileName);
            }

            return FileManager.Instance.AddFile(folderInfo, name, content);
        }

        public void DeleteFile(string path, PortalSettings portal)
        {
            var file = GetFile(path, portal);
            var physicalPath = file?.PhysicalPath ?? MapPath(path, portal.PortalId);
            if (FileManager.Locate(physicalPath, out _) != portal.PortalId)
            {
                throw new UnauthorizedAccessException("File '" + path + "' is not in the portal.");
            }

            File.Delete(physicalPath);
        }

        private static string MapPath(string path, int portalId)
        {
            return Path.IsPathRooted(path) ? path : Path.Combine(FileManager.PortalMapPath(portalId), path.TrimStart('/', '\\'));
        }
    }
}
