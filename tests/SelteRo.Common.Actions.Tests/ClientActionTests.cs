/*
 * Tests that the client-side module actions turn their settings into a single
 * `clientActions.run("<type>", <json>)` script, and that FilterGrid builds grid URLs from its
 * settings and the current query. RunOnPage sets up a site with a current module on Home and a
 * target module on Orders, and sets token Id to 7. It then runs the action under test followed by
 * a Code.ApplyTokens that sets After. That probe tells whether the list stopped: plain variants
 * leave After null, while AndContinue variants wrap the script in ActionResultAndContinue and let
 * it run. The FilterGrid query test swaps the static HttpContext.Current and restores null in a
 * finally block.
 */
using System;
using System.IO;
using System.Web;
using Newtonsoft.Json.Linq;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class ClientActionTests
    {
        /// <summary>
        /// Settings and results written with ' for ", GUID and MID for the unique id and id of a
        /// module on another page, CUR for the id of the current module.
        /// </summary>
        private static (IActionResult Result, ActionContext Context, Func<string, string> Fill) RunOnPage(string type, string settings)
        {
            var site = new Site();
            var context = site.Context();
            context.Page = site.Page("Home");
            context.Module = site.Module(context.Page);
            // Target module on another page. Its UniqueId stands in for GUID and its ModuleID for
            // MID in both the settings and the expected client JSON.
            var module = site.Module(site.Page("Orders"));
            context["Id"] = "7";
            // The same fill is applied to the settings and the expected text, so both sides carry
            // identical ids. Single quotes become double quotes first, so the shorthand parses as
            // JSON.
            Func<string, string> fill = text => text.Replace('\'', '"').Replace("GUID", module.UniqueId.ToString()).Replace("MID", module.ModuleID.ToString()).Replace("CUR", context.Module.ModuleID.ToString());
            // The second action is the continuation probe: it sets After to "yes" only if the list
            // goes on past the first result.
            return (Run(context, new[] { Action(type, JObject.Parse(fill(settings))), Action("Code.ApplyTokens", new { Tokens = new[] { new { Key = "After", Value = "yes" } } }) }), context, fill);
        }

        /// <summary>
        /// A GUID or a numeric string both resolve to the numeric ModuleID. InModule ignores the
        /// given id ("999") and uses the current module. Tokens are expanded in Params keys as well
        /// as values. ShowGrid drops Params and parses the ModalSettings string into an object.
        /// TabsProChangeTab sends Params as Qs and TabId as a number.
        /// </summary>
        [Theory]
        [InlineData("BasicMivovoApiCall", "{'ModuleId':'GUID','Params':{'id':'[Id]','[Id]':'k'}}", "{'ModuleId':MID,'Params':{'id':'7','7':'k'}}")]
        [InlineData("InModuleMivovoApiCall", "{'ModuleId':'999','Params':{}}", "{'ModuleId':CUR,'Params':{}}")]
        [InlineData("ShowGridMivovoApiCall", "{'ModuleId':'MID','Params':{'id':'1'},'ModalSettings':'{\\'title\\':\\'Order [Id]\\'}'}", "{'ModuleId':MID,'ModalSettings':{'title':'Order 7'}}")]
        [InlineData("ShowTabsProMivovoApiCall", "{'ModuleId':'GUID','ModalSettings':'{\\'size\\':2}'}", "{'ModuleId':MID,'ModalSettings':{'size':2}}")]
        [InlineData("TabsProChangeTab", "{'TabsProModuleID':'GUID','TabId':'[Id]','Refresh':true,'Params':{'q':'[Id]'}}", "{'TabsProModuleID':MID,'TabId':7,'Refresh':true,'Qs':{'q':'7'}}")]
        public void ApiCallsHandModuleParametersAndModalSettingsToTheBrowser(string type, string settings, string clientContext)
        {
            var run = RunOnPage(type, settings);

            // The comparison is an exact string, so key order and the absence of whitespace in the
            // serialized JSON matter.
            Assert.Equal($"clientActions.run(\"{type}\", {run.Fill(clientContext)});", ((ExecuteJavascript)run.Result).JsCode);
            Assert.Null(run.Context["After"]);
        }

        /// <summary>
        /// Missing settings get defaults in the output: Basic adds empty Params, and TabsPro adds
        /// Refresh false and empty Qs.
        /// </summary>
        [Theory]
        [InlineData("BasicMivovoApiCallAndContinue", "{'ModuleId':'MID'}", "{'ModuleId':MID,'Params':{}}")]
        [InlineData("ShowGridMivovoApiCallAndContinue", "{'ModuleId':'GUID'}", "{'ModuleId':MID}")]
        [InlineData("ShowTabsProMivovoApiCallAndContinue", "{'ModuleId':'MID'}", "{'ModuleId':MID}")]
        [InlineData("TabsProChangeTabAndContinue", "{'TabsProModuleID':'MID','TabId':'3'}", "{'TabsProModuleID':MID,'TabId':3,'Refresh':false,'Qs':{}}")]
        public void AndContinueApiCallsLetTheListGoOn(string type, string settings, string clientContext)
        {
            var run = RunOnPage(type, settings);

            // The client-side action name is the type without its AndContinue suffix.
            Assert.Equal($"clientActions.run(\"{type.Replace("AndContinue", "")}\", {run.Fill(clientContext)});", ((ActionResultAndContinue)run.Result).Unwrap<ExecuteJavascript>().JsCode);
            Assert.Equal("yes", run.Context["After"].ToString());
        }

        [Theory]
        [InlineData("BasicMivovoApiCall", "{'ModuleId':'grid'}", "Expected int or Guid, received 'grid'.")]
        [InlineData("ShowGridMivovoApiCall", "{'ModuleId':'MID','ModalSettings':'{title'}", "Could not parse the Listing Modal Settings")]
        [InlineData("ShowTabsProMivovoApiCall", "{'ModuleId':'MID','ModalSettings':'{title'}", "Could not parse the TabsPro Modal Settings")]
        [InlineData("TabsProChangeTab", "{'TabsProModuleID':'00000000-0000-0000-0000-000000000001','TabId':'3'}", "Could not determine the TabsPro ModuleId")]
        public void ApiCallsRefuseAnUnknownModuleOrBadModalSettings(string type, string settings, string error)
        {
            // Assert.Throws<Exception> matches only the exact System.Exception type, not
            // subclasses.
            Assert.Contains(error, Assert.Throws<Exception>(() => RunOnPage(type, settings)).Message);
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("AGRID", false)]
        [InlineData("AFORM", true)]
        public void FilterGridNavigatesToOrStoresTheGridUrl(string app, bool otherPage)
        {
            var site = new Site();
            var grid = site.Page("Grid");
            var page = otherPage ? site.Page("Other") : grid;
            var module = site.Module(page);
            var context = site.Context();
            context.Page = grid;
            context.AppInfo = new AppInfo { Code = app };
            context["Id"] = "7";
            var m = module.ModuleID;
            // Every grid key carries the module id as a suffix; for m=5 it reads page5=7.
            // SearchTerms "pen & ink" is form-encoded as pen+%26+ink, the filter key is
            // filter{m}-Status, and AdditionalData is appended last as ref=x.
            var url = $"http://localhost/{page.TabName}/tabid/{page.TabID}?page{m}=7&size{m}=20&sort{m}=Name&sortdir{m}=desc&search{m}=pen+%26+ink&filter{m}-Status=7&ref=x";

            // StoreAbsoluteUrl is given as a bracketed token "[Abs]" and StoreRelativeUrl as a
            // bare name "Rel"; both end up as plain keys in the context.
            var result = (RedirectToUrl)Run(context, new[] { Action("FilterGrid", new { ActionGridModule = module.UniqueId, CurrentPage = "[Id]", PageSize = "20", SortBy = "Name", SortDescending = true, SearchTerms = "pen & ink", Filters = new { Status = "[Id]" }, AdditionalData = new { @ref = "x" }, StoreAbsoluteUrl = "[Abs]", StoreRelativeUrl = "Rel" }) });

            // With no app code the action returns no result and only stores the URLs.
            if (app == null)
            {
                Assert.Null(result);
                Assert.Equal(url, context["Abs"].ToString());
                // The relative URL is the absolute one without scheme and host.
                Assert.Equal(url.Substring("http://localhost".Length), context["Rel"].ToString());
                Assert.Contains("received 'grid'", Assert.Throws<Exception>(() => Run(context, new[] { Action("FilterGrid", new { ActionGridModule = "grid" }) })).Message);
                // An unparseable id fails with a plain Exception, while an id whose module is
                // deleted fails with InternalException.
                module.IsDeleted = true;
                Assert.Throws<InternalException>(() => Run(context, new[] { Action("FilterGrid", new { ActionGridModule = m }) }));
                return;
            }
            // On the grid's own page only "?" plus the query is returned and pushed into history.
            // On another page the full URL is returned without pushState.
            Assert.Equal(otherPage ? url : "?" + url.Split('?')[1], result.Url);
            Assert.Equal(!otherPage, result.PushState);
        }

        /// <summary>
        /// With replace on, filter{m}-Old is dropped but filter{m}0-X stays, because the prefix
        /// includes the dash. For m=5, "filter5-" does not match "filter50-X". The old search{m}
        /// entry is gone in both cases, and the new filter is appended at the end.
        /// </summary>
        [Theory]
        [InlineData(true, "filter{0}0-X=2&page{0}=3&other=y&filter{0}-New=n")]
        [InlineData(false, "filter{0}-Old=1&filter{0}0-X=2&page{0}=3&other=y&filter{0}-New=n")]
        public void FilterGridKeepsTheCurrentQueryAndReplacesFiltersByPrefix(bool replace, string expected)
        {
            var site = new Site();
            var context = site.Context();
            context.AppInfo = new AppInfo();
            context.Page = site.Page("Grid");
            var m = site.Module(context.Page).ModuleID;
            var current = $"http://localhost/Grid?filter{m}-Old=1&filter{m}0-X=2&search{m}=old&page{m}=3&other=y";
            // FilterGrid reads the current page URL from the request's _url query value, so it is
            // URL-encoded here.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", "_url=" + HttpUtility.UrlEncode(current)), new HttpResponse(new StringWriter()));
            try
            {
                Run(context, new[] { Action("FilterGrid", new { ActionGridModule = m, ReplaceFilters = replace, Filters = new { New = "n" }, StoreRelativeUrl = "Rel" }) });
            }
            finally
            {
                // HttpContext.Current is static, so it is reset to keep later tests from seeing
                // this request.
                HttpContext.Current = null;
            }

            Assert.Equal($"/Grid/tabid/{context.Page.TabID}?" + string.Format(expected, m), context["Rel"].ToString());
        }
    }
}
