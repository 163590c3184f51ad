/*
 * Builds a URL that carries paging, sorting, search and filter values for a target grid module,
 * then either redirects to it or stores it in the action context. Execute resolves the module id
 * from ActionGridModule, loads that module using the current page's tab, and calls BuildUrl. For
 * the app codes "AFORM" and "AGRID" the URL becomes a redirect. For any other code it is written
 * into the context keys named by StoreRelativeUrl and StoreAbsoluteUrl, and the action returns
 * null. Every grid query key ends with the module id, so several grids on one page keep separate
 * state.
 */
using SelteRo.Common.Actions.ClientActions;
using SelteRo.Common.Lib;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Security;
using PlantAnApp.Abstractions.Extensions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using SelteRo.Common.ItemDataSources;
using System.Web.UI;
using PlantAnApp.Logging;

// ReSharper disable once CheckNamespace

namespace SelteRo.Common.Actions
{
    public class
        FilterGrid : IoCInjectable, IActionImpl
    {
        /// <summary>
        /// Injected service; BuildUrl uses it to get the portal alias for the module's portal.
        /// </summary>
        [IoCService]
        protected IPortalService PortalService { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Both)]
        public string ActionGridModule { get; set; }

        /// <summary>
        /// Values of zero or less write nothing, so a page value already in the current query is
        /// kept.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Both, ApplyTokens = true)]
        public int CurrentPage { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Both, ApplyTokens = true)]
        public int PageSize { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Both, ApplyTokens = true)]
        public string SortBy { get; set; }

        /// <summary>
        /// Written only when SortBy is non-empty.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Both)]
        public bool SortDescending { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Both, ApplyTokens = true)]
        public string SearchTerms { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Both, ApplyTokens = true)]
        public IDictionary<string, string> Filters { get; set; }

        /// <summary>
        /// When true, BuildUrl drops this module's existing filter keys before adding Filters,
        /// instead of merging with them.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Both)]
        public bool ReplaceFilters { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Both, ApplyTokens = true)]
        public IDictionary<string, string> AdditionalData { get; set; }

        /// <summary>
        /// Name of a context key; surrounding square brackets are trimmed, so "[MyUrl]" and "MyUrl"
        /// store under the same key.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Both)]
        public string StoreAbsoluteUrl { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Both)]
        public string StoreRelativeUrl { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        /// <summary>
        /// Navigate to a url to filter the grid.
        /// </summary>
        public IActionResult Execute(ActionContext context)
        {
            var moduleId = 0;

            // Accepts an int or Guid string; any other value throws before any lookup.
            if (!Modules.TryConvertParameterValueToModuleId(this.ActionGridModule, out moduleId))
            {
                throw new Exception("Could not determine the ActionGrid module to execute FilterGrid action. Expected int or Guid, received '" + this.ActionGridModule + "'.");
            }

            // The lookup passes the current page's TabID.
            var module = ServiceLocator<IModuleController, ModuleController>.Instance.GetModule(moduleId, context.Page.TabID, false);

            if (module == null || module.IsDeleted)
                throw new PlantAnApp.Exceptions.InternalException($"Error filtering ActionGrid #{moduleId}. " +
                                    $"It was not found on the current page. If this was a copied module, change to correct ModuleId."
                    , "There was an error filtering.");

            var url = BuildUrl(context, module);

            // For these app codes the Store*Url parameters are ignored.
            if (context.AppInfo.Code == "AFORM" || context.AppInfo.Code == "AGRID")
            {
                // On the same page only the query is sent, e.g. "?page12=3&size12=20", with
                // PushState set; on another page the full URL is used.
                var onSamePage = module.TabID == context.Page.TabID;

                return new RedirectToUrl()
                {
                    Url = onSamePage ? "?" + UriUtil.GetQuery(url) : url,
                    PushState = onSamePage
                };
            }

            // Both keys may be set, giving a relative and an absolute form of the same URL.
            if (!string.IsNullOrEmpty(StoreRelativeUrl))
                context[StoreRelativeUrl.Trim('[', ']')] = UriUtil.ToRelativeUrl(url);

            if (!string.IsNullOrEmpty(StoreAbsoluteUrl))
                context[StoreAbsoluteUrl.Trim('[', ']')] = UriUtil.ToAbsoluteUrl(url);

            return null;
        }

        private string BuildUrl(ActionContext context, ModuleInfo module)
        {
            var url = DotNetNuke.Common.Globals.NavigateURL(module.TabID, new PortalSettings( module.TabID, this.PortalService.GetCurrentPortalAliasInfo(module.PortalID)), null);
            // Starts from the current query only when the grid is on the current page and an HTTP
            // context exists, so unrelated keys already there survive; otherwise it starts empty.
            var nvc = (HttpContext.Current != null && module.TabID == context.Page.TabID) ? GetCurrentQueryString() : new NameValueCollection();

            // For example, module 12 with CurrentPage 3 writes "page12=3".
            if (this.CurrentPage > 0)
                nvc[$"page{module.ModuleID}"] = this.CurrentPage.ToString();

            if (PageSize > 0)
                nvc[$"size{module.ModuleID}"] = this.PageSize.ToString();

            if (!string.IsNullOrEmpty(SortBy))
            {
                nvc[$"sort{module.ModuleID}"] = this.SortBy;
                // The direction is written only together with a sort key, as "asc" or "desc".
                nvc[$"sortdir{module.ModuleID}"] = this.SortDescending ? "desc" : "asc";
            }

            if (this.ReplaceFilters)
            {
                // Keys are collected first and removed afterwards, so the collection is not
                // modified while its keys are enumerated.
                var filterKeysToRemove = new List<string>();

                foreach (string key in nvc.Keys)
                {
                    // Prefix match up to the dash, so module 12 leaves keys of module 123, such as
                    // "filter123-x".
                    if (key.StartsWith($"filter{module.ModuleID}-")) filterKeysToRemove.Add(key);
                }

                foreach (var key in filterKeysToRemove)
                {
                    nvc.Remove(key);
                }
            }

            // An empty SearchTerms removes any search value carried over from the current query.
            if (string.IsNullOrEmpty(this.SearchTerms))
                nvc.Remove($"search{module.ModuleID}");
            else
                nvc[$"search{module.ModuleID}"] = this.SearchTerms;

            foreach (var key in Filters.Keys)
            {
                // Tokens are applied to each value here; module 12 with key "status" writes
                // "filter12-status".
                nvc[$"filter{module.ModuleID}-{key}"]
                    = context.ApplyAllTokens(Filters[key], null);
            }

            foreach (var key in AdditionalData.Keys)
            {
                // These keys are written as given, without the module id, and can overwrite any
                // key set above.
                nvc[key] = context.ApplyAllTokens(AdditionalData[key], null);
            }

            // Uses '&' when NavigateURL already returned a query and '?' otherwise.
            url += (url.IndexOf('?') == -1 ? '?' : '&') + nvc.ToQueryString();

            return url;
        }

        private NameValueCollection GetCurrentQueryString()
        {
            // The current query is parsed from the "_url" request parameter.
            return UriUtil.ParseQuery(HttpContext.Current.Request.QueryString["_url"]);
        }
    }
}
