/*
 * Grants one or more roles to users, with start and expiry dates chosen by DateSelectionMode.
 * Execute resolves roles from RoleNames and RoleId together and computes one shared validity
 * period. It then grants either to the single user named by GrantToUserIdOrName, or to the current
 * user plus every user in context.Users. GrantRolesToUser removes an existing membership before
 * adding the role again, so each grant replaces the previous dates. When the shared period lacks a
 * start or expiry, the period is computed again per role and user; ExtendFromCurrent gets each
 * user's current expiry this way.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Common.Utilities;
using PlantAnApp.Exceptions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Roles;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Actions.User
{
    public class GrantRole : InjectableFeatureLock, IActionImpl
    {
        #region FeatureLock

        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Users;
        }

        #endregion
        [IoCService]
        protected IUserService UserService { get; set; }

        [IoCService]
        protected IRoleService RoleService { get; set; }


        /// <summary>
        /// Both role parameters default to empty strings so the joined list below never contains
        /// "null".
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string RoleId { get; set; } = "";

        [ActionParameter(ApplyTokens = true)]
        public string RoleNames { get; set; } = "";

        /// <summary>
        /// Tokens are not applied at binding; Execute applies them itself before deciding between
        /// id and name.
        /// </summary>
        [ActionParameter(ApplyTokens = false)]
        public string GrantToUserIdOrName { get; set; }

        [ActionParameter]
        public DateSelectionMode DateSelectionMode { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Used only by ExtendFromCurrent, where it must parse as a non-zero integer.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string ExtensionDays { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string StartDateToken { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public DateTime ExpireDate { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string ExpireDateToken { get; set; }

        /// <summary>
        /// Number of days for OffsetFromNow and DateWithOffset; blank means no expiry is set.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string RoleExpiration { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            if (context.PortalSettings == null)
                throw new ArgumentException("There is no Portal set for current context.");

            // For example, RoleNames "Editors" and RoleId "5" are passed as "Editors,5".
            var roles = RoleService.RolesFromList($"{RoleNames},{RoleId}", context.PortalSettings.PortalId);

            context.Log(eLogLevel.DEBUG,
                () => $"Found the roles: {string.Join(", ", roles.Select(r => r.RoleID + " - " + r.RoleName))}");

            // With no roles, nothing is granted and no user lookup happens.
            if (!roles.Any())
                return null;

            // Called without role or user, so ExtendFromCurrent yields an empty period here and is
            // computed per user later.
            var period = GetRoleValidityPeriod(context, null, null);

            if (!GrantToUserIdOrName.IsNullOrWhitespace())
            {
                var resolvedUserIdOrName = context.ApplyAllTokens(GrantToUserIdOrName);
                // Any value that parses as an int is treated as a user id, e.g. "42" is looked up
                // as id 42, never as a username.
                var isUserId = int.TryParse(resolvedUserIdOrName, out var userId);
                var user = isUserId ? UserService.GetUserById(context.PortalSettings.PortalId, userId) : UserService.GetUserByName(context.PortalSettings.PortalId, resolvedUserIdOrName);

                if (user == null)
                {
                    throw new ArgumentException("The specified User ID or Username can't be found. Provided value: " + GrantToUserIdOrName);
                }

                GrantRolesToUser(context, user, roles, period);

                // A named user excludes the current user and context.Users from this call.
                return null;
            }

            //If no username is provided , grant roles to current user
            if (context.User != null && context.User.UserID > 0)
            {
                GrantRolesToUser(context, context.User, roles, period);
            }

            //If there are found users in context, grant roles to those users as well (if a role is specified too)
            foreach (var contextUserId in context.Users)
            {
                var user = UserService.GetUserById(context.PortalSettings.PortalId, contextUserId);
                if (user != null && user.UserID > 0)
                {
                    GrantRolesToUser(context, user, roles, period);
                }
            }

            return null;
        }

        private void GrantRolesToUser(ActionContext context, UserInfo user, IEnumerable<RoleInfo> roles,
            ValidityPeriod period)
        {
            foreach (var role in roles)
            {
                context.Log(eLogLevel.DEBUG, () => $"Trying to grant role {role.RoleID} to user {user.UserID}.");

                // If either shared date equals DateTime.MinValue, the period is recomputed for
                // this role and user.
                var userPeriod =
                    DateTime.Equals(period.StartDate, DateTime.MinValue)
                    || DateTime.Equals(period.ExpireDate, DateTime.MinValue)
                        ? GetRoleValidityPeriod(context, role, user)
                        : period;

                // An existing membership is deleted first, so the add below writes fresh dates.
                if (user.IsInRole(role.RoleName))
                {
                    RoleService.DeleteUserRole(user, role, context.PortalSettings, false);
                }

                // Only the date part of each bound is stored; the time of day is dropped.
                RoleService.AddUserRole(
                    context.PortalSettings.PortalId,
                    user.UserID,
                    role.RoleID,
                    RoleStatus.Approved,
                    false,
                    userPeriod.StartDate.Date,
                    userPeriod.ExpireDate.Date);
            }
        }

        private ValidityPeriod GetRoleValidityPeriod(ActionContext context, RoleInfo role, UserInfo user)
        {
            // Both bounds start at Null.NullDate, and any bound a mode does not set stays there.
            var period = new ValidityPeriod()
            {
                StartDate = Null.NullDate,
                ExpireDate = Null.NullDate,
            };

            switch (this.DateSelectionMode)
            {
                case DateSelectionMode.OffsetFromNow:
                    {
                        // For example, RoleExpiration "30" sets expiry to now plus 30 days and
                        // leaves the start unset; blank leaves no expiry; other non-integer text
                        // throws.
                        if (int.TryParse(this.RoleExpiration.Trim(), out var daysToExpire))
                        {
                            period.ExpireDate = DateTime.Now.AddDays(daysToExpire);
                        }
                        else if (!string.IsNullOrWhiteSpace(RoleExpiration))
                        {
                            throw new InternalException(
                                $"[Grant Role] Failed to convert the Role Expiration parameter to integer type. (value '{this.RoleExpiration.Trim()}')");
                        }
                        break;
                    }
                case DateSelectionMode.DatePickers:
                    {
                        period.StartDate = this.StartDate;
                        period.ExpireDate = this.ExpireDate;
                        break;
                    }
                case DateSelectionMode.DateWithOffset:
                    {
                        period.StartDate = this.StartDate;

                        // For example, "7" gives an expiry seven days after StartDate.
                        if (int.TryParse(this.RoleExpiration.Trim(), out var daysToExpire))
                        {
                            period.ExpireDate = StartDate.AddDays(daysToExpire);
                        }
                        else if (!string.IsNullOrWhiteSpace(RoleExpiration))
                        {
                            throw new InternalException(
                                $"[Grant Role] Failed to convert the Role Expiration parameter to integer type. (value '{this.RoleExpiration.Trim()}')");
                        }
                        break;
                    }
                case DateSelectionMode.DateTokens:
                    {
                        // Each token is optional: a blank result leaves that bound unset, while
                        // non-blank text that is not a date throws.
                        var tokenizedStartDate = context.ApplyAllTokens(this.StartDateToken);

                        if (DateTime.TryParse(tokenizedStartDate, out var startDate))
                        {
                            period.StartDate = startDate;
                        }
                        else if (!tokenizedStartDate.IsNullOrWhitespace())
                        {
                            throw new InternalException(
                                $"[Grant Role] Failed to convert the Start Date Token to DateTime. ('{this.StartDateToken}'" +
                                $", tokenized '{tokenizedStartDate}')");
                        }

                        var tokenizedExpireDate = context.ApplyAllTokens(this.ExpireDateToken);

                        if (DateTime.TryParse(tokenizedExpireDate, out var expireDate))
                        {
                            period.ExpireDate = expireDate;
                        }
                        else if (!tokenizedExpireDate.IsNullOrWhitespace())
                        {
                            throw new InternalException(
                                $"[Grant Role] Failed to convert the Expire Date Token to DateTime. ('{this.ExpireDateToken}'" +
                                $", tokenized '{tokenizedExpireDate}')");
                        }

                        break;

                    }
                case DateSelectionMode.ExtendFromCurrent:
                    {
                        // Without a role and user, as in the call from Execute, the empty period
                        // is returned, which makes GrantRolesToUser recompute it per user.
                        if (role == null || user == null)
                            return period;

                        if (!int.TryParse(this.ExtensionDays.Trim(), out var extensionDays))
                        {
                            throw new InternalException(
                                $"[Grant Role] Failed to convert the ExtensionDays parameter to integer type. (value '{this.ExtensionDays.Trim()}')");
                        }

                        // Zero is rejected, while negative values pass and move the expiry
                        // earlier.
                        if (extensionDays == 0)
                        {
                            throw new InternalException(
                                $"[Grant Role] Failed, you can't extend a role by 0 days.  (value '{this.ExtensionDays.Trim()}')");
                        }

                        var userRole = RoleService.GetUserRole(
                            portalId: context.PortalSettings.PortalId, userId: user.UserID, roleId: role.RoleID);
                        // For example, with ExtensionDays "10" the current expiry moves 10 days
                        // later; with no user role or no recorded expiry, the count starts from
                        // now.
                        period.ExpireDate = userRole == null || DateTime.Equals(userRole.ExpiryDate, DateTime.MinValue)
                            ? DateTime.Now.AddDays(extensionDays)
                            : userRole.ExpiryDate.AddDays(extensionDays);

                        // An existing effective date is kept, so an extension never moves the
                        // start.
                        period.StartDate = userRole == null || DateTime.Equals(userRole.EffectiveDate, DateTime.MinValue)
                            ? DateTime.Now
                            : userRole.EffectiveDate;

                        break;
                    }
            }

            return period;
        }
    }

    /// <summary>
    /// Start and expiry pair passed by value between Execute, GrantRolesToUser and
    /// GetRoleValidityPeriod.
    /// </summary>
    internal struct ValidityPeriod
    {
        public DateTime StartDate { get; set; }
        public DateTime ExpireDate { get; set; }
    }
}
