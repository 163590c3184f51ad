// Stand-in for the host platform's global helpers (DotNetNuke). Page URLs take the form
// http://<alias>/<page name>/tabid/<id>, followed by the control key, the language and each
// "name=value" parameter as /name/value.
using System;
using System.IO;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;

namespace DotNetNuke.Common
{
    public static class Globals
    {
        public enum PortalRegistrationType
        {
            NoRegistration = 0,
            PrivateRegistration = 1,
            PublicRegistration = 2,
            VerifiedRegistration = 3
        }

        /// <summary>
        /// The folder the site runs from: a new temp folder for each process.
        /// </summary>
        public static string ApplicationMapPath { get; set; } = Path.Combine(Path.GetTempPath(), "SelteRo.Site." + Guid.NewGuid().ToString("N"));

        public static bool IsHostTab(int tabId)
        {
            return TabController.Find(tabId)?.PortalID == Null.NullInteger;
        }

        public static string NavigateURL(int tabID)
        {
            return NavigateURL(tabID, "");
        }

        public static string NavigateURL(int tabID, string controlKey, params string[] additionalParameters)
        {
            return NavigateURL(tabID, null, controlKey, additionalParameters);
        }

        public static string NavigateURL(int tabID, PortalSettings settings, string controlKey, params string[] additionalParameters)
        {
            return NavigateURL(tabID, false, settings, controlKey, null, additionalParameters);
        }

        /// <summary>
        /// Without settings, the page's own portal gives the alias; "localhost" when it has none.
        /// </summary>
        public static string NavigateURL(int tabID, bool isSuperTab, PortalSettings settings, string controlKey, string language, params string[] additionalParameters)
        {
            var tab = TabController.Find(tabID);
            settings = settings ?? new PortalSettings(tab?.PortalID ?? Null.NullInteger);
            var url = "http://" + (settings.DefaultPortalAlias ?? "localhost") + "/" + tab?.TabName?.Replace(" ", "") + "/tabid/" + tabID;
            if (!string.IsNullOrEmpty(controlKey))
            {
                url += "/ctl/" + controlKey;
            }

            if (!string.IsNullOrEmpty(language))
            {
                url += "/language/" + language;
            }

            foreach (var parameter in additionalParameters ?? new string[0])
            {
                var pair = parameter.Split(new[] { '=' }, 2);
                url += "/" + string.Join("/", pair);
            }

            return url;
        }
    }
}
