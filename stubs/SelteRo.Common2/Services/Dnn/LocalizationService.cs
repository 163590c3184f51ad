// Stand-in for the shared services library's localization service (SelteRo.Common2), on the host
// stand-in's resource files.
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Services.Localization;

namespace SelteRo.Common2.Services.Dnn
{
    public interface ILocalizationService
    {
        /// <summary>
        /// The text of the key in the resource file; null when it has none. The resource files
        /// here have one language.
        /// </summary>
        string Localize(string key, string resourceFile, IPortalSettings portalSettings, string cultureCode);
    }

    public class LocalizationService : ILocalizationService
    {
        public string Localize(string key, string resourceFile, IPortalSettings portalSettings, string cultureCode)
        {
            return Localization.GetString(key, resourceFile);
        }
    }
}
