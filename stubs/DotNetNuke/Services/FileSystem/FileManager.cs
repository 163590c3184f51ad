// Stand-in for the host platform's file and folder registry (DotNetNuke): the portal folders on
// disk under the site folder; a file gets its id when it is first looked up.
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using DotNetNuke.Common;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Services.FileSystem
{
    public interface IFileInfo
    {
        int FileId { get; }

        string FileName { get; }

        int PortalId { get; }

        string ContentType { get; }

        string PhysicalPath { get; }
    }

    public interface IFolderInfo
    {
        string FolderPath { get; }

        string PhysicalPath { get; }
    }

    public class FileInfo : IFileInfo
    {
        public int FileId { get; set; }

        public string FileName { get; set; }

        public int PortalId { get; set; }

        public string ContentType { get; set; }

        public string PhysicalPath { get; set; }
    }

    public class FolderInfo : IFolderInfo
    {
        public string FolderPath { get; set; }

        public string PhysicalPath { get; set; }
    }

    public class FileManager
    {
        private static readonly ConcurrentDictionary<string, int> FileIds = new ConcurrentDictionary<string, int>();
        private static int lastId;

        public static FileManager Instance { get; } = new FileManager();

        internal static string PortalMapPath(int portalId)
        {
            return Path.Combine(Globals.ApplicationMapPath, "Portals", portalId.ToString());
        }

        public IFileInfo GetFile(int fileId)
        {
            return FileIds.Where(kvp => kvp.Value == fileId).Select(kvp => GetFile(kvp.Key)).FirstOrDefault();
        }

        public IFileInfo GetFile(string physicalPath)
        {
            var path = Path.GetFullPath(physicalPath);
            return File.Exists(path)
                ? new FileInfo
                {
                    FileId = FileIds.GetOrAdd(path, _ => Interlocked.Increment(ref lastId)),
                    FileName = Path.GetFileName(path),
                    PortalId = PortalIdOf(path),
                    ContentType = MimeMapping.GetMimeMapping(path),
                    PhysicalPath = path
                }
                : null;
        }

        /// <summary>
        /// The portal whose folder holds the file; -1 for a file outside the portal folders.
        /// </summary>
        private static int PortalIdOf(string path)
        {
            var portals = Path.Combine(Path.GetFullPath(Globals.ApplicationMapPath), "Portals") + Path.DirectorySeparatorChar;
            return path.StartsWith(portals) && int.TryParse(path.Substring(portals.Length).Split(Path.DirectorySeparatorChar)[0], out var id) ? id : -1;
        }

        public Stream GetFileContent(IFileInfo file)
        {
            return File.OpenRead(file.PhysicalPath);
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
        public static FolderManager Instance { get; } = new FolderManager();

        public IFolderInfo GetUserFolder(UserInfo user)
        {
            var folderPath = "Users/" + user.UserID + "/";
            var physicalPath = Path.Combine(FileManager.PortalMapPath(user.PortalID), folderPath);
            Directory.CreateDirectory(physicalPath);
            return new FolderInfo { FolderPath = folderPath, PhysicalPath = physicalPath };
        }
    }
}
