// Stand-in for the shared services library's folder service (SelteRo.Common2), on the host
// stand-in's folder registry: a folder is named by its id or its path in the portal's home folder
// ("/" for the home folder itself).
using System;
using System.IO;
using System.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IFolderService
    {
        /// <summary>
        /// Null when the id is not of a folder of the portal, or the path leads out of it.
        /// </summary>
        IFolderInfo GetOrCreateFolder(int portalId, string folder);

        /// <summary>
        /// Without recursive, a folder with subfolders is not deleted; without deleteFiles, nor
        /// is one with files. A missing folder throws DirectoryNotFoundException.
        /// </summary>
        void DeleteFolder(PortalSettings portal, string folder, bool recursive, bool deleteFiles);
    }

    public class FolderService : IFolderService
    {
        public IFolderInfo GetOrCreateFolder(int portalId, string folder)
        {
            if (!int.TryParse(folder, out var folderId))
            {
                return FolderManager.Instance.AddFolder(portalId, folder);
            }

            var found = FolderManager.Instance.GetFolder(folderId);
            return found?.PortalID == portalId ? found : null;
        }

        public void DeleteFolder(PortalSettings portal, string folder, bool recursive, bool deleteFiles)
        {
            var found = int.TryParse(folder, out var folderId) ? FolderManager.Instance.GetFolder(folderId) : FolderManager.Instance.GetFolder(portal.PortalId, folder);
            if (found?.PortalID != portal.PortalId)
            {
                throw new DirectoryNotFoundException("Folder '" + folder + "' was not found in the portal.");
            }

            if (found.FolderPath.Length == 0)
            {
                throw new InvalidOperationException("The portal's home folder can't be deleted.");
            }

            if ((!recursive && Directory.GetDirectories(found.PhysicalPath).Any()) || (!deleteFiles && Directory.GetFiles(found.PhysicalPath).Any()))
            {
                throw new IOException("Folder '" + found.FolderPath + "' is not empty.");
            }

            Directory.Delete(found.PhysicalPath, true);
        }
    }
}
