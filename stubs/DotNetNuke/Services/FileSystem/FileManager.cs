// Stand-in for the host platform's file system (DotNetNuke): files are real files of this
// machine.
using System.IO;

namespace DotNetNuke.Services.FileSystem
{
    public interface IFileInfo
    {
        string FileName { get; }

        string ContentType { get; }

        string PhysicalPath { get; }
    }

    public class FileInfo : IFileInfo
    {
        public string FileName { get; set; }

        public string ContentType { get; set; }

        public string PhysicalPath { get; set; }
    }

    public class FileManager
    {
        public static FileManager Instance { get; } = new FileManager();

        public Stream GetFileContent(IFileInfo file)
        {
            return File.OpenRead(file.PhysicalPath);
        }
    }
}
