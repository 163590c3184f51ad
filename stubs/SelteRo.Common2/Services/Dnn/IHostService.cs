// Stand-in for the shared services library's host settings service (SelteRo.Common2), on the
// DotNetNuke stand-in's host settings.
using DotNetNuke.Entities.Host;
using SelteRo.Common2.Model.Dnn;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IHostService
    {
        /// <summary>
        /// The host's proxy; null when none is set.
        /// </summary>
        ProxySettings GetProxySettings();

        /// <summary>
        /// The host setting; null when it is not set.
        /// </summary>
        string GetString(string key);
    }

    public class HostService : IHostService
    {
        public ProxySettings GetProxySettings()
        {
            if (string.IsNullOrWhiteSpace(Host.ProxyServer))
            {
                return null;
            }

            return new ProxySettings { Server = Host.ProxyServer, Port = Host.ProxyPort, Username = Host.ProxyUsername, Password = Host.ProxyPassword };
        }

        public string GetString(string key)
        {
            return Host.Settings.TryGetValue(key, out var value) ? value : null;
        }
    }
}
