/*
 * Serves the anonymous auto-login endpoint. A code is either a bare GUID, hashed directly, or an
 * AES-encrypted query string whose loginGuid is hashed and whose onErrorTabId names an error page.
 * The hash selects a stored link, whose user, use count and date window are checked before the
 * user is logged in without a password inside an impersonation context. The use count is then
 * saved and a 302 redirect goes to the link's tab and query string; any exception instead
 * redirects to the error tab with the message in an autoLoginError parameter.
 */
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.Security.Cryptography;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Web.Api;
using PlantAnApp.Exceptions;
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using SelteRo.Common.Extensions;
using PlantAnApp.Lib.Orm.ActiveTable;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.UserManagement.WebAPI;

[CrawlerIgnore]
public class UserManagementApiController : DnnApiController
{
    readonly INavigationService navigationService;
    readonly ITabService tabService;
    readonly IUserService userService;
    readonly ICryptoService cryptoService;


    public UserManagementApiController(
        INavigationService navigationService,
        ITabService tabService,
        IUserService userService,
        ICryptoService cryptoService)
    {
        this.navigationService = navigationService;
        this.tabService = tabService;
        this.userService = userService;
        this.cryptoService = cryptoService;
    }

    [HttpGet]
    [AllowAnonymous]
    public HttpResponseMessage AutoLogin(string code)
    {
        // Declared outside the try so the catch can read it; for GUID codes it stays empty, so the
        // error redirect passes -1 to the tab lookup and falls back to the home or default tab.
        string onErrorTabId = string.Empty;
        try
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentNullException(nameof(code));
            }

            string linkHash = string.Empty;

            // Links are found by hash, so the plain GUID or the decrypted loginGuid is hashed
            // before the lookup.
            if (Guid.TryParse(code, out _))
            {//old links are just a guid
                linkHash = Utils.SHA256_Hash(code);
            }
            else
            {
                var linkParams = HttpUtility.ParseQueryString(cryptoService.DecryptAes(code, true, 1000));
                linkHash = Utils.SHA256_Hash(linkParams["loginGuid"]);
                onErrorTabId = linkParams["onErrorTabId"];
            }

            // Loads the link whose Hash column equals the computed hash.
            Models.AutoLoginLink link = Models.AutoLoginLink.GetOneByProperty(null,
                new PlantAnApp.Lib.Orm.ActiveTable.Restrictions.Eq("Hash", linkHash)
            );

            if (link == null)
            {
                throw new Exception("Invalid or non-existing login link.");
            }

            var user = userService.GetUserById(base.PortalSettings.PortalId, link.UserId);
            if(user == null)
                throw new InternalException("Invalid User for the current login url.","Invalid user login.");

            // Runs after the user lookup, so an unknown user is reported before an expired or
            // used-up link.
            ValidateLink(link);


            // Sets the caller's id and the link user's id on the impersonation context while the
            // password-less login runs, and disposes it right after.
            using (var ctx = SelteRo.Common.Dnn.ImpersonationContext.GetCurrent())
            {
	            ctx.SetImpersonatedUser(base.UserInfo.UserID, user.UserID);
	            userService.LoginWithoutPassword(base.PortalSettings, user, Request.GetIPAddress(), true);
            }

            // The use count goes up only after a successful login, so failed attempts do not use
            // up the link.
            link.NumberOfLoginsUsed++;
            link.Save();

            return RedirectToUrl(GetRedirectUrl(link));
        }
        catch (Exception ex)
        {
            // Decryption failures from a bad code get a generic message; other exception messages
            // are passed, URL-encoded, to the error page.
            string error = ex is System.Security.Cryptography.CryptographicException
                ? "Something went wrong while trying to process the used AutoLogin link."
                : ex.Message;
            string loginErrorParamsStr = $"autoLoginError={HttpUtility.UrlEncode(error)}";

            if (!int.TryParse(onErrorTabId, out int tabId))
                tabId = -1;
            var redirectUrl = GetRedirectTabUrl(tabId);
            return RedirectToUrl(redirectUrl + "?" + loginErrorParamsStr);
        }
    }

    /// <summary>
    /// Throws a user-facing message for each rule. A positive NumberOfLogins caps uses (3 allowed
    /// and 3 used fails), and the dates are compared against UtcNow, so they are read as UTC and
    /// shown in local time.
    /// </summary>
    void ValidateLink(Models.AutoLoginLink autoLoginLink)
    {
        if (autoLoginLink.NumberOfLogins > 0 && autoLoginLink.NumberOfLoginsUsed >= autoLoginLink.NumberOfLogins)
        {
            throw new Exception("Number of logins reached.");
        }
        if (autoLoginLink.StartDate > DateTime.UtcNow)
        {
            throw new Exception($"The link is not available yet, it will be active from {autoLoginLink.StartDate.ToLocalTime()}.");
        }
        if (autoLoginLink.EndDate < DateTime.UtcNow)
        {
            throw new Exception($"The link has expired, it has been deactivated on {autoLoginLink.EndDate.ToLocalTime()}.");
        }
    }



    /// <summary>
    /// Builds a 302 response whose Location may be relative or absolute.
    /// </summary>
    HttpResponseMessage RedirectToUrl(string redirectUrl)
    {
        var resp = Request.CreateResponse(HttpStatusCode.Found);
        resp.Headers.Location = new Uri(redirectUrl, UriKind.RelativeOrAbsolute);
        resp.StatusCode = HttpStatusCode.Found;
        return resp;
    }

    private string GetRedirectUrl(Models.AutoLoginLink autoLoginLink)
    {
        string redirectPath = GetRedirectTabUrl(autoLoginLink.TabId);

        if (!string.IsNullOrWhiteSpace(autoLoginLink.QueryString))
            redirectPath = redirectPath + "?" + autoLoginLink.QueryString;

        return redirectPath;
    }

    /// <summary>
    /// Looks the tab up in the current portal, then falls back to the home tab, the default tab and
    /// finally the portal alias root over http.
    /// </summary>
    private string GetRedirectTabUrl(int tabId)
    {
        var redirect = tabService.GetTab(tabId, base.PortalSettings.PortalId, false)
                       ?? TryGetHomeOrDefaultTab();

        if (redirect != null)
        {
            return navigationService.NavigateURL(redirect.TabID);
        }

        return GetRootUrlDomain();
    }

    TabInfo TryGetHomeOrDefaultTab()
    {
        return tabService.GetTab(base.PortalSettings.HomeTabId, base.PortalSettings.PortalId, false)
               ?? tabService.GetTab(base.PortalSettings.DefaultTabId, base.PortalSettings.PortalId, false);
    }

    private string GetRootUrlDomain()
    {
		return "http://" + (base.PortalSettings.GetPortalAlias()?.HttpAlias ?? base.PortalSettings.DefaultPortalAlias);
	}
}
