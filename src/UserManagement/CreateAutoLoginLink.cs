/*
 * Creates a one-time-style auto-login link for a user and publishes it as output tokens. Init
 * creates the "AutoLogin" services framework that Execute uses to build the URLs, so Init must run
 * first. Execute resolves the user and the redirect tabs, and works out the validity window from
 * one of three input modes. It stores a record holding only the SHA-256 hash of a fresh GUID. The
 * plain GUID and the error tab id are encrypted into the link itself.
 */
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Users;
using PlantAnApp.Lib.Orm.ActiveTable;
using PlantAnApp.Lib.Orm.ActiveTable.Restrictions;
using SelteRo.Common.Actions.UserManagement.Models;
using System.Collections.Specialized;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Exceptions;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.Security.Cryptography;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using IPortalSettings = DotNetNuke.Abstractions.Portals.IPortalSettings;

namespace SelteRo.Common.Actions.UserManagement
{
    public class CreateAutoLoginLink : SelteRo.Common2.EntryPoint.InjectableFeatureLock, IActionImpl
    {
        /// <summary>
        /// This is created in Init and used in Execute for the service root URLs that prefix the
        /// encrypted link.
        /// </summary>
        private IModuleServicesFramework moduleServicesFramework;

        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Users;
        }

        [IoCService]
        protected IUserService UserService { get; set; }

        [IoCService]
        protected IModuleServicesFrameworkFactory ModuleServicesFrameworkFactory { get; set; }
        [IoCService]
        protected ICryptoService CryptoService { get; set; }
        [IoCService]
        protected IPortalService PortalService { get; set; }
        [IoCService]
        protected ITabService TabService { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string User { get; set; }
        [ActionParameter(ApplyTokens = true)]
        public string RedirectToPage { get; set; }
        [ActionParameter(ApplyTokens = true)]
        public string OnErrorRedirectToPage { get; set; }
        /// <summary>
        /// The pairs are joined into the stored query string. Each value gets tokens applied in
        /// escape context; the keys are used as given.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public IDictionary<string, string> QueryString { get; set; }
        [ActionParameter(ApplyTokens = true)]
        public int NumberOfLogins { get; set; }
        /// <summary>
        /// When true, an existing link for the same user is reused instead of adding a new row.
        /// </summary>
        [ActionParameter]
        public bool OverwriteLastLink { get; set; }


        [ActionParameter]
        public eValidityInputType ValidityPeriodInputType { get; set; }

        // Parameters for 'ValidityPeriodInputType == eValidityInputType.Simple'
        [ActionParameter(ApplyTokens = true)]
        public DateTime StartDate { get; set; }
        [ActionParameter(ApplyTokens = true)]
        public DateTime EndDate { get; set; }

        // Parameters for 'ValidityPeriodInputType == eValidityInputType.DateTokens'
        [ActionParameter(ApplyTokens = true)]
        public string StartDateToken { get; set; }
        [ActionParameter(ApplyTokens = true)]
        public string EndDateToken { get; set; }

        // Parameters for 'ValidityPeriodInputType == eValidityInputType.StartAndOffset'
        [ActionParameter(ApplyTokens = true)]
        public int EndDateOffset { get; set; }
        [ActionParameter]
        public eDateOffsetType EndDateOffsetType { get; set; }

        /// <summary>
        /// This names the context token that receives the relative link. A second token with
        /// ":Absolute" appended receives the absolute one.
        /// </summary>
        [ActionParameter(IsOutputToken = true, IsRequired = true)]
        public string OutputTokenName { get; set; }


        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            moduleServicesFramework = ModuleServicesFrameworkFactory.Create("AutoLogin");
        }

        public IActionResult Execute(ActionContext context)
        {
            IPortalSettings portal = GetPortalSettings(context);

            UserInfo ui = UserService.FindOnPortal(this.User, portal.PortalId);
            if (ui == null)
                throw new Exception("Creating login link failed because the specified user does not exist.");

            TabInfo redirectTab = GetRedirectTab(portal, RedirectToPage);
            TabInfo errorTab = GetRedirectTab(portal, OnErrorRedirectToPage);

            // Only the hash of this GUID is saved in the database. The GUID itself travels only
            // inside the encrypted link.
            Guid loginGuid = Guid.NewGuid();
            // The clamping runs before the switch. For DateTokens and StartAndOffset, the parsed
            // dates then replace whatever it set.
            ValidateInput();
            string hashedGuid = Utils.SHA256_Hash(loginGuid.ToString());

            DateTime parsedResult;
            switch (ValidityPeriodInputType)
            {
                case eValidityInputType.DateTokens:
                    if (!DateTime.TryParse(StartDateToken, out parsedResult))
                        throw new Exception("Invalid date format for Start Date: " + StartDateToken);
                    // Token dates are converted to UTC, so the end-date check compares against
                    // DateTime.UtcNow.
                    StartDate = parsedResult.ToUniversalTime();
                    if (!DateTime.TryParse(EndDateToken, out parsedResult))
                        throw new Exception("Invalid date format for End Date: " + EndDateToken);
                    EndDate = parsedResult.ToUniversalTime();
                    break;
                case eValidityInputType.StartAndOffset:
                    if (!DateTime.TryParse(StartDateToken, out parsedResult))
                        throw new Exception("Invalid date format for Start Date: " + StartDateToken);
                    StartDate = parsedResult.ToUniversalTime();
                    // For example, a start of 10:00 UTC with an offset of 90 Minute gives an end
                    // of 11:30. Offset types other than these three leave EndDate at its clamped
                    // value.
                    if (EndDateOffsetType == eDateOffsetType.Minute)
                        EndDate = StartDate.AddMinutes(EndDateOffset);
                    else if (EndDateOffsetType == eDateOffsetType.Hour)
                        EndDate = StartDate.AddHours(EndDateOffset);
                    else if (EndDateOffsetType == eDateOffsetType.Day)
                        EndDate = StartDate.AddDays(EndDateOffset);
                    break;
                case eValidityInputType.Simple:
                    break;
            }

            // A window that has already expired is rejected before anything is saved.
            if (EndDate < DateTime.UtcNow)
                throw new InternalException("You cannot set the end date in the past.", "Error when creating link: End date set in the past.");

            AutoLoginLink link = new AutoLoginLink
            {
                UserId = ui.UserID,
                Hash = hashedGuid,
                TabId = redirectTab != null ? redirectTab.TabID : -1,
                QueryString = string.Join("&", QueryString.Select(kvp => string.Format("{0}={1}", kvp.Key, context.ApplyAllTokens(kvp.Value, new TokenParameters(context) { Context = TokenUtil.eTokenContext.Escape })))),
                NumberOfLogins = NumberOfLogins,
                NumberOfLoginsUsed = 0,
                StartDate = StartDate,
                EndDate = EndDate,
                CreatedOn = DateTime.UtcNow
            };

            if (OverwriteLastLink)
            {
                // Reusing the old record's Id and CreatedOn makes Save write over that row. Its
                // hash, window and counters are replaced by the new link's values.
                var oldLink = ActiveTableBase<AutoLoginLink>.GetOneByProperty(null, new Eq("UserId", ui.UserID));
                if (oldLink != null)
                {
                    link.Id = oldLink.Id;
                    link.CreatedOn = oldLink.CreatedOn;
                }
            }

            link.Save();

            NameValueCollection nvc = CollectionExtensions.NewAsQueryString();
            nvc["loginGuid"] = loginGuid.ToString();
            // When no error tab was configured, it falls back to the portal's home tab, then its
            // default tab. It throws if neither exists.
            nvc["onErrorTabId"] = (errorTab == null) ? GetHomeOrDefaultTab(portal).TabID.ToString() : errorTab.TabID.ToString();
            // The query string, for example "loginGuid=...&onErrorTabId=...", is encrypted and
            // appended to the service root URLs below.
            string encryptedLink = CryptoService.EncryptAes(nvc.ToString(), true, 1000);
            context[OutputTokenName] = moduleServicesFramework.GetServiceRoot() + encryptedLink;
            context[OutputTokenName + ":Absolute"] = moduleServicesFramework.GetAbsoluteServiceRoot() + encryptedLink;

            return null;
        }

        #region Helpers

        private IPortalSettings GetPortalSettings(ActionContext context)
        {
            return context.PortalSettings ?? PortalService.GetCurrentSettings() ?? throw new Exception("Creating login link failed - Could not determine current portal.");
        }

        /// <summary>
        /// A numeric value is used as a tab id. An absolute URL is reduced to its path. A path is
        /// converted to DNN's tab-path form in the portal's culture; for example, "/about/team"
        /// becomes "//about//team".
        /// </summary>
        private TabInfo GetRedirectTab(IPortalSettings portal, string url)
        {
            int tabId;
            if (int.TryParse(url, out tabId))
                return TabService.GetTab(tabId, portal.PortalId, false);

            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                url = new Uri(url).AbsolutePath;

            url = url.TrimStart('/');
            tabId = TabService.GetTabByTabPath(portal.PortalId, "//" + url.Replace("/", "//"), portal.CultureCode);
            return TabService.GetTab(tabId, portal.PortalId, false);
        }

        /// <summary>
        /// A StartDate earlier than the SQL-safe minimum is raised to that minimum. An EndDate
        /// earlier than it, such as an unset DateTime.MinValue, becomes the SQL-safe maximum, so
        /// the link has no practical end.
        /// </summary>
        private void ValidateInput()
        {
            DateTime minimumDate = Utils.MinDateSqlSafe;
            DateTime maximumDate = Utils.MaxDateSqlSafe;

            if (this.StartDate < minimumDate)
                this.StartDate = minimumDate;
            if (this.EndDate < minimumDate)
                this.EndDate = maximumDate;
        }

        /// <summary>
        /// The home tab is tried first, then the default tab. Having neither is treated as an
        /// error.
        /// </summary>
        private TabInfo GetHomeOrDefaultTab(IPortalSettings portalSettings)
        {
            return TabService.GetTab(portalSettings.HomeTabId, portalSettings.PortalId, false) ??
                   TabService.GetTab(portalSettings.DefaultTabId, portalSettings.PortalId, false) ??
                   throw new Exception("Creating login link failed - Could not determine either of Home Tab or Default Tab for the current portal.");
        }

        #endregion
    }
}
