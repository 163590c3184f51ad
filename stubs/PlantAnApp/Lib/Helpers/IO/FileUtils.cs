// Stand-in for the application framework's file name helpers (PlantAnApp).
using System.Linq;

namespace PlantAnApp.Lib.Helpers.IO
{
    public static class FileUtils
    {
        private const string IllegalChars = "\"<>|:*?\\/";

        /// <summary>
        /// The name without the characters no file system allows in a file name, and without
        /// control characters; null stays null.
        /// </summary>
        public static string FileNameRemoveIllegalChars(string fileName)
        {
            return fileName == null ? null : new string(fileName.Where(c => c >= ' ' && IllegalChars.IndexOf(c) < 0).ToArray());
        }
    }
}
