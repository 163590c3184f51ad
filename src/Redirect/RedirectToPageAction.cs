/*
 * Builds a redirect to a DotNetNuke page, given by id, with an optional query string and fragment.
 * Execute falls back to the current page. It then builds the URL in one of two ways: through
 * NavigateURL with the query split into separate parameters, or by appending the query to a plain
 * page URL. When EnforceCurrentLocale is set, both paths first switch to the page's version for
 * the current culture through GetLocalizedTab.
 */
using System;
using System.Text.RegularExpressions;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Logging;

namespace SelteRo.Common.Actions.Redirect
{
    public class RedirectToPageAction : IActionImpl
    {
        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public int PageId { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = true)]
        public string QueryString { get; set; }


        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool QueryStringUseUrlProvider { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool OpenInPopup { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = true)]
        public string PopupTitle { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool OpenInNewTab { get; set; }

        [ActionParameter]
        public bool EnforceCurrentLocale { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
            // Backwards compatibility
            PageId = parameters.GetValue("PageId", -1);
            QueryString = parameters.GetValue("QueryString", "");
        }

        public IActionResult Execute(ActionContext context)
        {
            // -1 is the default from Init. The current page id is written back to the property, so
            // it stays set on this instance.
            if (PageId == -1)
            {
                PageId = context.Page.TabID;
            }

            var redirectUrl = QueryStringUseUrlProvider
                ? BuildUrlWithProvider(context, QueryString)
                : BuildUrlWithoutProvider(context, QueryString);

            return new RedirectToUrl()
            {
                Url = redirectUrl,
                Options = new SerializableDictionary<string, object>()
                {
                    {"popup", OpenInPopup},
                    {"popupTitle", PopupTitle},
                    {"newTab", OpenInNewTab},
                }
            };
        }

        /// <summary>
        /// The fragment is cut off before tokens are applied, so a "#" produced by a token stays
        /// inside the query text. For "a=1&amp;b=2#top", the query part gets escaped token values
        /// and is split on "&amp;" into "a=1" and "b=2" for NavigateURL, while "#top" is appended
        /// unchanged. Empty pieces from "&amp;&amp;" are dropped.
        /// </summary>
        private string BuildUrlWithProvider(ActionContext context, string queryString)
        {
            // Group 1 is everything before the first "#"; group 2 is the "#" and the rest, or
            // empty when there is none.
            var split = Regex.Match(QueryString, @"([^#]*)(#.*)?");

            var qsSplitted = context.ApplyAllTokens(split.Groups[1].Value, new TokenParameters(context)
            {
                Context = TokenUtil.eTokenContext.Escape
            }).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

            var tab = TabController.Instance.GetTab(PageId, context.Portal.PortalId);

            if (EnforceCurrentLocale)
            {
                tab = GetLocalizedTab(context, tab);
                // The localized tab id and the current culture name are passed so the URL targets
                // that language version.
                return Globals.NavigateURL(tab.TabID, Globals.IsHostTab(tab.TabID), context.Portal, "", context.Culture.Name, qsSplitted) + split.Groups[2].Value;
            }

            return Globals.NavigateURL(tab.TabID, "", qsSplitted) + split.Groups[2].Value;
        }

        private string BuildUrlWithoutProvider(ActionContext context, string queryString)
        {
            string redirectUrl;

            var tab = TabController.Instance.GetTab(PageId, context.Portal.PortalId);

            if (EnforceCurrentLocale)
            {
                tab = GetLocalizedTab(context, tab);
                redirectUrl = Globals.NavigateURL(tab.TabID, Globals.IsHostTab(tab.TabID), context.Portal, "", context.Culture.Name);
            }
            else
            {
                redirectUrl = Globals.NavigateURL(tab.TabID);
            }

            // Without a query, the page URL is returned as built.
            if (string.IsNullOrEmpty(queryString))
            {
                return redirectUrl;
            }

            // Splitting happens after token replacement, so a "#" produced by a token value also
            // starts the fragment. Empty pieces are dropped, so a query starting with "#" makes
            // the fragment become split[0], and one that comes out empty or as "#" appends nothing.
            var split = context.ApplyAllTokens(queryString, new TokenParameters(context)
            {
                Context = TokenUtil.eTokenContext.Escape
            }).Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

            // Only the piece before the first "#" goes into the query, and only the next piece
            // becomes the fragment; text after a second "#" is not appended.
            redirectUrl = UriUtil.AppendQuery(redirectUrl, split.Length > 0 ? split[0] : "");

            if (split.Length > 1)
            {
                redirectUrl = redirectUrl + "#" + split[1];
            }

            return redirectUrl;
        }

        /// <summary>
        /// Picks the tab for the current culture in this order: the requested tab if its culture
        /// matches; else its default-language tab, or itself when it has none, if that matches;
        /// else the localized tab for the culture, falling back to the default-language tab. For
        /// example, with culture de-DE and an en-US tab that has a de-DE localization, the German
        /// tab is returned.
        /// </summary>
        private TabInfo GetLocalizedTab(ActionContext context, TabInfo requestedTab)
        {
            var currentLanguageCode = context.Culture.Name;
            if (string.Equals(currentLanguageCode, requestedTab.CultureCode, StringComparison.InvariantCultureIgnoreCase))
            {
                return requestedTab;
            }

            var defaultTab = requestedTab.DefaultLanguageTab ?? requestedTab;
            if (string.Equals(currentLanguageCode, defaultTab.CultureCode, StringComparison.InvariantCultureIgnoreCase))
            {
                return defaultTab;
            }

            TabInfo localizedTab;
            return requestedTab.LocalizedTabs.TryGetValue(currentLanguageCode, out localizedTab) ? localizedTab : defaultTab;
        }
    }
}
