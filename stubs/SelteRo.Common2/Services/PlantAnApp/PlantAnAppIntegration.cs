// Stand-in for the shared services library's link to the application framework's hosting
// (SelteRo.Common2): a site runs hosted by the framework when the host setting "PlantAnAppSite"
// is true; its reset password page is the host setting "PlantAnAppResetPasswordTabId".
using DotNetNuke.Entities.Host;

namespace SelteRo.Common2.Services.PlantAnApp
{
    public interface IPlantAnAppIntegration
    {
        bool IsPlantAnAppSite();

        /// <summary>
        /// -1 when no page is set.
        /// </summary>
        int GetResetPasswordTabId();
    }

    public class PlantAnAppIntegration : IPlantAnAppIntegration
    {
        public bool IsPlantAnAppSite()
        {
            return Host.Settings.TryGetValue("PlantAnAppSite", out var value) && bool.TryParse(value, out var hosted) && hosted;
        }

        public int GetResetPasswordTabId()
        {
            return Host.Settings.TryGetValue("PlantAnAppResetPasswordTabId", out var value) && int.TryParse(value, out var tabId) ? tabId : -1;
        }
    }
}
