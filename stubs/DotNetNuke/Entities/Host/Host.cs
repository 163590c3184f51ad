// Stand-in for the host platform's host settings (DotNetNuke): plain in-memory values.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace DotNetNuke.Entities.Host
{
    public static class Host
    {
        public static string ProxyServer { get; set; }

        public static int ProxyPort { get; set; }

        public static string ProxyUsername { get; set; }

        public static string ProxyPassword { get; set; }

        /// <summary>
        /// The host settings by name, such as "HostEmail" or "SMTPPickupDirectory"; they start as
        /// the appSettings of the config file.
        /// </summary>
        public static IDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>(
            ConfigurationManager.AppSettings.AllKeys.ToDictionary(key => key, key => ConfigurationManager.AppSettings[key]), StringComparer.OrdinalIgnoreCase);
    }
}
