// Stand-in for the application framework's media type helpers (PlantAnApp), on the MimeTypesMap
// package's table of types and extensions.
using HeyRed.Mime;

namespace PlantAnApp.Lib.Helpers.IO
{
    public static class MimeUtils
    {
        public class MimeType
        {
            /// <summary>
            /// With the dot, such as ".png".
            /// </summary>
            public string Extension { get; private set; }

            /// <summary>
            /// Null when the type has no known extension.
            /// </summary>
            public static MimeType GetFromContentType(string contentType)
            {
                contentType = contentType.Trim().ToLowerInvariant();
                var extension = MimeTypesMap.GetExtension(contentType);
                // The table answers "bin" for a type it does not know.
                return extension == "bin" && contentType != "application/octet-stream" ? null : new MimeType { Extension = "." + extension };
            }

            public static MimeType CreateUnknown(string contentType, string extension)
            {
                return new MimeType { Extension = "." + extension.TrimStart('.') };
            }
        }
    }
}
