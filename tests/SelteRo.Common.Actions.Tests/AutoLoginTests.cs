/*
 * Tests for auto-login links. The CreateAutoLoginLink action is run in a request on a site that
 * has the user ada and a few pages, and the AutoLoginLink row it stores is read back by ada's user
 * id. The UserManagementApiController's AutoLogin endpoint is then called with the link's code,
 * and each test checks where that redirect leads. xUnit builds a new instance for each test case,
 * so the constructor's site, user and pages are set up again before every test. One theory checks
 * that the crypto service's output round-trips.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Web.Api;
using PlantAnApp.Exceptions;
using PlantAnApp.Ioc;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Orm.ActiveTable;
using PlantAnApp.Lib.Orm.ActiveTable.Restrictions;
using SelteRo.Common.Actions.UserManagement;
using SelteRo.Common.Actions.UserManagement.Models;
using SelteRo.Common.Actions.UserManagement.WebAPI;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.Security.Cryptography;
using Xunit;
using static SelteRo.Common.Actions.Tests.UserManagementTests;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// Auto-login links: CreateAutoLoginLink (licensed, run from the action) stores them, and the
    /// AutoLogin endpoint signs in with them.
    /// </summary>
    public class AutoLoginTests
    {
        private static readonly IServiceResolver Services = RootContainer.ServiceResolver();

        private readonly Site site = AliasedSite();
        private readonly UserInfo ada;
        private readonly TabInfo welcome;
        private readonly TabInfo oops;

        public AutoLoginTests()
        {
            ada = site.User("ada");
            welcome = site.Page("Welcome");
            oops = site.Page("Oops");
            // The home page is set both in the portal store and on site.Portal, because the
            // expected redirects are built from site.Portal.HomeTabId. These are the success
            // redirect when RedirectToPage is blank, and the redirect for an unknown code.
            PortalController.Instance.GetPortal(site.Id).HomeTabId = site.Portal.HomeTabId = site.Page("Home").TabID;
        }

        /// <summary>
        /// Runs the action for ada, by default a link valid for an hour, with a token [Source];
        /// returns the context.
        /// </summary>
        private ActionContext Create(Action<CreateAutoLoginLink> set = null)
        {
            var context = site.Context();
            // The [Source] token lets the route test check that QueryString values are expanded
            // from the context: "[Source]" becomes "from=mail".
            context["Source"] = "mail";
            var action = new CreateAutoLoginLink { User = ada.Email, RedirectToPage = "", OnErrorRedirectToPage = "", QueryString = new Dictionary<string, string>(), EndDate = DateTime.UtcNow.AddHours(1), OutputTokenName = "Link" };
            set?.Invoke(action);
            InRequest(site, () => Exec(action, context));
            return context;
        }

        /// <summary>
        /// Each test assumes ada has a single stored link. The overwrite test relies on this when
        /// it compares row ids.
        /// </summary>
        private AutoLoginLink Stored() => ActiveTableBase<AutoLoginLink>.GetOneByProperty(null, new Eq("UserId", ada.UserID));

        /// <summary>
        /// Calls the endpoint as a request to the link's URL; returns where it redirects to.
        /// </summary>
        private static string AutoLogin(string url, string code)
        {
            // The controller gets its Request set to the link's URL, so the endpoint sees the same
            // request a visit to the link would make.
            var controller = new UserManagementApiController(Services.Resolve<INavigationService>(), Services.Resolve<ITabService>(), Services.Resolve<IUserService>(), Services.Resolve<ICryptoService>())
            {
                Request = new HttpRequestMessage(HttpMethod.Get, url)
            };
            var response = controller.AutoLogin(code);
            // The endpoint is expected to answer 302 Found in every case, errors included;
            // failures show up only in the redirect's query string.
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return response.Headers.Location.OriginalString;
        }

        [Theory]
        [InlineData(eValidityInputType.Simple, null, null, null, null)]
        [InlineData(eValidityInputType.DateTokens, "2031-01-02T10:00:00Z", "2031-02-03T04:05:00Z", "2031-01-02T10:00:00", "2031-02-03T04:05:00")]
        [InlineData(eValidityInputType.StartAndOffset, "2031-01-02T10:00:00Z", null, "2031-01-02T10:00:00", "2031-01-05T10:00:00")]
        public void CreateAutoLoginLinkStoresThePeriodOfEachInputTypeAndWritesTheLink(eValidityInputType type, string start, string end, string storedStart, string storedEnd)
        {
            // EndDate is cleared and EndDateOffset is 3 days in every case. By the expected
            // values, only StartAndOffset uses the offset.
            var context = Create(a =>
            {
                a.EndDate = default(DateTime);
                a.ValidityPeriodInputType = type;
                a.StartDateToken = start;
                a.EndDateToken = end;
                a.EndDateOffset = 3;
                a.EndDateOffsetType = eDateOffsetType.Day;
            });

            var link = Stored();
            // Simple with no dates stores the whole SQL-safe range. With DateTokens,
            // "2031-01-02T10:00:00Z" is expected back as 2031-01-02T10:00:00; DateTime equality
            // compares ticks only, not Kind. With StartAndOffset, the start 2031-01-02T10:00 plus
            // 3 days gives an end of 2031-01-05T10:00.
            Assert.Equal(storedStart == null ? Utils.MinDateSqlSafe : DateTime.Parse(storedStart), link.StartDate);
            Assert.Equal(storedEnd == null ? Utils.MaxDateSqlSafe : DateTime.Parse(storedEnd), link.EndDate);
            // A blank RedirectToPage is stored as page id -1.
            Assert.Equal(-1, link.TabId);
            Assert.StartsWith("/DesktopModules/AutoLogin/API/", context["Link"].ToString());
            Assert.Equal("http://" + site.Portal.DefaultPortalAlias + context["Link"], context["Link:Absolute"].ToString());
        }

        [Fact]
        public void CreateAutoLoginLinkOverwritesTheUsersLastLinkWhenAsked()
        {
            Create();
            var first = Stored();

            // The second run must update the same row, keeping its Id and CreatedOn, while
            // changing the login count and issuing a new hash.
            Create(a => { a.OverwriteLastLink = true; a.NumberOfLogins = 5; });

            var overwritten = Stored();
            Assert.Equal(first.Id, overwritten.Id);
            Assert.Equal(first.CreatedOn, overwritten.CreatedOn);
            Assert.Equal(5, overwritten.NumberOfLogins);
            Assert.NotEqual(first.Hash, overwritten.Hash);
            // An end date a minute in the past is refused with this exact message.
            var ex = Assert.Throws<InternalException>(() => Create(a => a.EndDate = DateTime.UtcNow.AddMinutes(-1)));
            Assert.Equal("You cannot set the end date in the past.", ex.Message);
        }

        [Fact]
        public void AutoLoginThroughItsRouteSignsInOnceAndRedirectsToThePage()
        {
            var context = Create(a =>
            {
                a.RedirectToPage = "/Welcome";
                a.OnErrorRedirectToPage = oops.TabID.ToString();
                a.QueryString = new Dictionary<string, string> { ["from"] = "[Source]" };
                a.NumberOfLogins = 1;
            });
            var url = context["Link:Absolute"].ToString();
            var routes = new HttpRouteCollection();
            // The real route mapper is registered on an empty route collection, so the test also
            // proves that the absolute link resolves to the AutoLogin action and its code value.
            new UserManagementApiRouteMapper().RegisterRoutes(new ServicesRoutingManager(routes));

            var route = routes.GetRouteData(new HttpRequestMessage(HttpMethod.Get, url));
            Assert.Equal("UserManagementApi", route.Values["controller"]);
            Assert.Equal("AutoLogin", route.Values["action"]);
            var code = (string)route.Values["code"];

            // The first visit signs ada in and redirects to the /Welcome page with the expanded
            // query string.
            Assert.Equal(Globals.NavigateURL(welcome.TabID) + "?from=mail", AutoLogin(url, code));
            Assert.True(site.Reload(ada).Membership.LastLoginDate > DateTime.Now.AddMinutes(-1));
            // With NumberOfLogins at 1, the second visit fails. It goes to the error page with the
            // URL-encoded message, where spaces become "+".
            Assert.Equal(Globals.NavigateURL(oops.TabID) + "?autoLoginError=Number+of+logins+reached.", AutoLogin(url, code));
            // An unknown code has no stored error page, so it falls back to the portal's home
            // page.
            Assert.Equal(Globals.NavigateURL(site.Portal.HomeTabId) + "?autoLoginError=Invalid+or+non-existing+login+link.", AutoLogin(url, Guid.NewGuid().ToString()));
        }

        [Theory]
        [InlineData(0, 5, -1, 1, null)]
        [InlineData(2, 1, -1, 1, null)]
        [InlineData(2, 2, -1, 1, "Number of logins reached.")]
        [InlineData(0, 0, 1, 2, "The link is not available yet")]
        [InlineData(0, 0, -2, -1, "The link has expired")]
        public void AutoLoginTakesLinksWithinTheirLoginsAndPeriodOnly(int logins, int used, int startHours, int endHours, string error)
        {
            var url = Create(a => a.OnErrorRedirectToPage = oops.TabID.ToString())["Link:Absolute"].ToString();
            var link = Stored();
            link.NumberOfLogins = logins;
            link.NumberOfLoginsUsed = used;
            link.StartDate = DateTime.UtcNow.AddHours(startHours);
            link.EndDate = DateTime.UtcNow.AddHours(endHours);
            link.Save();

            // The code is the last path segment of the link.
            var location = AutoLogin(url, url.Substring(url.LastIndexOf('/') + 1));

            // StartsWith is used because a success redirects to the home page, as RedirectToPage
            // is blank, and only the start of the error location is fixed.
            Assert.StartsWith(error == null ? Globals.NavigateURL(site.Portal.HomeTabId) : Globals.NavigateURL(oops.TabID) + "?autoLoginError=" + System.Web.HttpUtility.UrlEncode(error), location);
            // The use count goes up by one only when the login succeeds.
            Assert.Equal(used + (error == null ? 1 : 0), Stored().NumberOfLoginsUsed);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CryptoServiceEncryptsWithASaltAndDecryptsBack(bool urlSafe)
        {
            var crypto = Services.Resolve<ICryptoService>();
            // The non-ASCII "ë" checks that the text round-trips through UTF-8.
            var text = "loginGuid=" + Guid.NewGuid() + "&onErrorTabId=7&name=Zoë";

            var first = crypto.EncryptAes(text, urlSafe, 1000);
            var second = crypto.EncryptAes(text, urlSafe, 1000);

            // Both results of the same text must differ, since each encryption draws a new salt
            // and IV, yet each must decrypt back to the text. The url-safe form must contain no
            // '+', '/' or '='.
            Assert.NotEqual(first, second);
            Assert.Equal(text, crypto.DecryptAes(first, urlSafe, 1000));
            Assert.Equal(text, crypto.DecryptAes(second, urlSafe, 1000));
            Assert.True(!urlSafe || first.IndexOfAny(new[] { '+', '/', '=' }) < 0);
        }
    }
}
