// Stand-in for the host platform's localization (DotNetNuke): texts are read from the resource
// (.resx) files of the site folder.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotNetNuke.Common;

namespace DotNetNuke.Services.Localization
{
    public static class Localization
    {
        public const string GlobalResourceFile = "~/App_GlobalResources/GlobalResources.resx";

        /// <summary>
        /// The text of the key in the resource file ("~/" is the site folder; a file the site
        /// lacks is read from the program's folder, where the library ships its own); null when
        /// the file or the key is missing.
        /// </summary>
        public static string GetString(string key, string resourceFile)
        {
            var path = Path.Combine(Globals.ApplicationMapPath, resourceFile.TrimStart('~', '/'));
            if (!File.Exists(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resourceFile.TrimStart('~', '/'));
            }

            return File.Exists(path)
                ? XDocument.Load(path).Root.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == key)?.Element("value")?.Value
                : null;
        }

        public static string GetExceptionMessage(string key, string defaultValue)
        {
            return GetString(key, GlobalResourceFile) ?? defaultValue;
        }
    }
}
