// Stand-in for the host platform's localization (DotNetNuke): the stand-in has no resource files,
// so every text is its default.
namespace DotNetNuke.Services.Localization
{
    public static class Localization
    {
        public static string GetExceptionMessage(string key, string defaultValue)
        {
            return defaultValue;
        }
    }
}
