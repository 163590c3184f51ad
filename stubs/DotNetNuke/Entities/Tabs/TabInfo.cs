// Stand-in for the host platform's page (DotNetNuke): a plain in-memory record.
using System;
using System.Collections.Generic;

namespace DotNetNuke.Entities.Tabs
{
    public class TabInfo
    {
        public int TabID { get; set; } = -1;

        public int PortalID { get; set; } = -1;

        public string TabName { get; set; }

        /// <summary>
        /// The page's path of names without spaces, such as "//Reset" (pages have no parents here).
        /// </summary>
        public string TabPath => "//" + TabName?.Replace(" ", "");

        public string FullUrl => Common.Globals.NavigateURL(TabID);

        /// <summary>
        /// The page's language, such as "fr-FR"; empty for a page of every language.
        /// </summary>
        public string CultureCode { get; set; }

        /// <summary>
        /// The page this one translates; null for a page in the default language.
        /// </summary>
        public TabInfo DefaultLanguageTab { get; set; }

        /// <summary>
        /// The translations of the default-language page by culture code, shared by all of them.
        /// </summary>
        public Dictionary<string, TabInfo> LocalizedTabs { get; set; } = new Dictionary<string, TabInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The page's URL path in the culture, such as "/Reset": its translation's when it has one.
        /// </summary>
        public string GetCurrentUrl(string cultureCode)
        {
            var tab = cultureCode != null && LocalizedTabs.TryGetValue(cultureCode, out var localized) ? localized : this;
            return tab.TabPath.Replace("//", "/");
        }
    }
}
