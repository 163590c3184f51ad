// Stand-in for the host platform's file and folder registry (DotNetNuke): the portal folders on
// disk under the site folder (Portals/<id>); a file or folder gets its id when it is first looked
// up.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using DotNetNuke.Common;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Permissions;

namespace DotNetNuke.Services.FileSystem
{
    public interface IFileInfo
    {
        int FileId { get; }

        int PortalId { get; }

        int FolderId { get; }

        string FileName { get; }

        /// <summary>
        /// Without the dot, such as "pdf".
        /// </summary>
        string Extension { get; }

        long Size { get; }

        string ContentType { get; }

        string PhysicalPath { get; }

        /// <summary>
        /// The path in the portal's home folder, such as "docs/report.pdf".
        /// </summary>
        string RelativePath { get; }
    }

    public interface IFolderInfo
    {
        int FolderID { get; }

        int PortalID { get; }

        /// <summary>
        /// The path in the portal's home folder with a trailing slash, such as "docs/"; empty for
        /// the home folder itself.
        /// </summary>
        string FolderPath { get; }

        string PhysicalPath { get; }

        FolderPermissionCollection FolderPermissions { get; }
    }

    public class FileInfo : IFileInfo
    {
        public int FileId { get; set; }

        public int PortalId { get; set; }

        public int FolderId { get; set; }

        public string FileName { get; set; }

        public string Extension { get; set; }

        public long Size { get; set; }

        public string ContentType { get; set; }

        public string PhysicalPath { get; set; }

        public string RelativePath { get; set; }
    }

    public class FolderInfo : IFolderInfo
    {
        public int FolderID { get; set; }

        public int PortalID { get; set; }

        public string FolderPath { get; set; }

        public string PhysicalPath { get; set; }

        public FolderPermissionCollection FolderPermissions
        {
            get { return FolderManager.Permissions.GetOrAdd(FolderID, _ => new FolderPermissionCollection()); }
        }
    }

    public interface IFileManager
    {
        IFileInfo CopyFile(IFileInfo file, IFolderInfo destinationFolder);
    }

    public class FileManager : IFileManager
    {
        private static readonly ConcurrentDictionary<string, int> FileIds = new ConcurrentDictionary<string, int>();
        private static int lastId;

        public static FileManager Instance { get; } = new FileManager();

        internal static string PortalMapPath(int portalId)
        {
            return Path.Combine(Globals.ApplicationMapPath, "Portals", portalId.ToString());
        }

        /// <summary>
        /// The portal whose home folder holds the path, and the path in it; -1 outside every
        /// portal.
        /// </summary>
        internal static int Locate(string physicalPath, out string relativePath)
        {
            var root = Path.Combine(Path.GetFullPath(Globals.ApplicationMapPath), "Portals") + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(physicalPath).TrimEnd(Path.DirectorySeparatorChar);
            var parts = path.StartsWith(root) ? path.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar }, 2) : new string[0];
            relativePath = parts.Length > 1 ? parts[1].Replace(Path.DirectorySeparatorChar, '/') : "";
            return parts.Length > 0 && int.TryParse(parts[0], out var portalId) ? portalId : -1;
        }

        public IFileInfo GetFile(int fileId)
        {
            return FileIds.Where(kvp => kvp.Value == fileId).Select(kvp => GetFile(kvp.Key)).FirstOrDefault();
        }

        public IFileInfo GetFile(string physicalPath)
        {
            var path = Path.GetFullPath(physicalPath);
            if (!File.Exists(path))
            {
                return null;
            }

            var portalId = Locate(path, out var relativePath);
            return new FileInfo
            {
                FileId = FileIds.GetOrAdd(path, _ => Interlocked.Increment(ref lastId)),
                PortalId = portalId,
                FolderId = portalId < 0 ? -1 : FolderManager.Instance.GetFolder(Path.GetDirectoryName(path)).FolderID,
                FileName = Path.GetFileName(path),
                Extension = Path.GetExtension(path).TrimStart('.'),
                Size = new System.IO.FileInfo(path).Length,
                ContentType = MimeMapping.GetMimeMapping(path),
                PhysicalPath = path,
                RelativePath = relativePath
            };
        }

        public Stream GetFileContent(IFileInfo file)
        {
            return File.OpenRead(file.PhysicalPath);
        }

        /// <summary>
        /// Writes the file into the folder, replacing a file of the same name.
        /// </summary>
        public IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent)
        {
            var target = Path.Combine(folder.PhysicalPath, fileName);
            using (var file = File.Create(target))
            {
                fileContent.CopyTo(file);
            }

            return GetFile(target);
        }

        public IFileInfo CopyFile(IFileInfo file, IFolderInfo destinationFolder)
        {
            var target = Path.Combine(destinationFolder.PhysicalPath, Path.GetFileName(file.PhysicalPath));
            File.Copy(file.PhysicalPath, target, true);
            return GetFile(target);
        }
    }

    public class FolderManager
    {
        private static readonly ConcurrentDictionary<string, int> FolderIds = new ConcurrentDictionary<string, int>();
        internal static readonly ConcurrentDictionary<int, FolderPermissionCollection> Permissions = new ConcurrentDictionary<int, FolderPermissionCollection>();
        private static int lastId;

        public static FolderManager Instance { get; } = new FolderManager();

        public IFolderInfo GetFolder(int folderId)
        {
            return FolderIds.Where(kvp => kvp.Value == folderId).Select(kvp => GetFolder(kvp.Key)).FirstOrDefault();
        }

        /// <summary>
        /// The portal's folder; null when it does not exist or the path leads out of the portal.
        /// </summary>
        public IFolderInfo GetFolder(int portalId, string folderPath)
        {
            var folder = GetFolder(FolderMapPath(portalId, folderPath));
            return folder?.PortalID == portalId ? folder : null;
        }

        /// <summary>
        /// Creates the folder and those above it when missing; null when the path leads out of the
        /// portal.
        /// </summary>
        public IFolderInfo AddFolder(int portalId, string folderPath)
        {
            var physicalPath = FolderMapPath(portalId, folderPath);
            if (FileManager.Locate(physicalPath, out _) != portalId)
            {
                return null;
            }

            Directory.CreateDirectory(physicalPath);
            return GetFolder(physicalPath);
        }

        /// <summary>
        /// Here the user's folder is Users/&lt;user id&gt;/, while the platform nests a user's
        /// folder under further subfolders derived from the id.
        /// </summary>
        public IFolderInfo GetUserFolder(UserInfo user)
        {
            return AddFolder(user.PortalID, "Users/" + user.UserID + "/");
        }

        internal IFolderInfo GetFolder(string physicalPath)
        {
            var path = Path.GetFullPath(physicalPath).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(path))
            {
                return null;
            }

            var portalId = FileManager.Locate(path, out var relativePath);
            return new FolderInfo
            {
                FolderID = FolderIds.GetOrAdd(path, _ => Interlocked.Increment(ref lastId)),
                PortalID = portalId,
                FolderPath = relativePath.Length == 0 ? "" : relativePath + "/",
                PhysicalPath = path + Path.DirectorySeparatorChar
            };
        }

        private static string FolderMapPath(int portalId, string folderPath)
        {
            return Path.Combine(FileManager.PortalMapPath(portalId), (folderPath ?? "").Trim('/', '\\'));
        }
    }

    public class PermissionsNotMetException : Exception
    {
        public PermissionsNotMetException(string message)
            : base(message)
        {
        }
    }
}
