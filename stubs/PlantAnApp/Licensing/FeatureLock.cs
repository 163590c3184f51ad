// Stand-in for the application framework's licensing (PlantAnApp): an action deriving from
// FeatureLock names the feature it needs, and the engine runs it only when that feature is
// licensed.
using PlantAnApp.Licensing.Model;

namespace PlantAnApp.Licensing
{
    public abstract class FeatureLock
    {
        public abstract Feature GetFeature(object actionInfo);
    }

    public static class FeatureFlags
    {
        public static readonly Feature Users = new Feature("Users");

        public static readonly Feature Security = new Feature("Security");

        public static readonly Feature DataIntegration = new Feature("DataIntegration");
    }

    /// <summary>
    /// Stand-in for the licence server: no licence can be had here, so every feature is refused.
    /// </summary>
    public static class LicenseService
    {
        public static bool IsLicensed(Feature feature)
        {
            return false;
        }
    }
}
