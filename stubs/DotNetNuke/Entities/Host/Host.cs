// Stand-in for the host platform's host settings (DotNetNuke): plain in-memory values.
namespace DotNetNuke.Entities.Host
{
    public static class Host
    {
        public static string ProxyServer { get; set; }

        public static int ProxyPort { get; set; }

        public static string ProxyUsername { get; set; }

        public static string ProxyPassword { get; set; }
    }
}
