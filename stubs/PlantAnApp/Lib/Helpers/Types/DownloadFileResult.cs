// Stand-in for the application framework's file download result (PlantAnApp): the page engine
// writes the content to the response and closes it.
using System.IO;
using System.Web;
using Newtonsoft.Json;

namespace PlantAnApp.Lib.Helpers.Types
{
    public class DownloadFileResult : IActionResult
    {
        /// <summary>
        /// The extension may start with a dot or not.
        /// </summary>
        public DownloadFileResult(Stream content, string fileName, string extension, long size, bool forceDownload)
        {
            Content = content;
            FileName = fileName;
            ContentType = MimeMapping.GetMimeMapping("file." + extension.TrimStart('.'));
            Size = size;
            ForceDownload = forceDownload;
        }

        [JsonIgnore]
        public Stream Content { get; }

        public string FileName { get; }

        public string ContentType { get; }

        public long Size { get; }

        /// <summary>
        /// Makes the browser save the file rather than show it.
        /// </summary>
        public bool ForceDownload { get; }
    }
}
