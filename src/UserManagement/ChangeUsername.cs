/*
 * Renames a DNN user by calling the ChangeUsername stored procedure with the user's id and the new
 * name. Both inputs go through token expansion first. GetUser resolves the user by identifier on
 * the current portal, or takes the logged-in user when the expanded identifier is blank. The cache
 * service is cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using PlantAnApp.Exceptions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using DotNetNuke.Data;
using DotNetNuke.Data.PetaPoco;
using PlantAnApp.Lib.Helpers.Caching.Services;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Orm.Db.Services;
using DotNetNuke.Entities.Users;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Entities.Portals;
using SelteRo.Common2.IoC;
using SelteRo.Common2.EntryPoint;
using DotNetNuke.Common.Utilities;

namespace SelteRo.Common.Actions.UserManagement
{
    /// <summary>
    /// The action is gated by the Users feature flag. Init does no setup, so Execute holds all of
    /// the logic.
    /// </summary>
    internal class ChangeUsername : SelteRo.Common2.EntryPoint.InjectableFeatureLock, IActionImpl
    {
        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Users;
        }

        [IoCService]
        IUserService UserService { get; set; }
        [IoCService]
        ICacheService CacheService { get; set; }
        [IoCService]
        IDbConnectionResolver DbConnectionResolver { get; set; }

        [ActionParameter]
        public string UserIdentifier { get; set; }

        [ActionParameter]
        public string NewUserName { get; set; }


        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }


        public IActionResult Execute(ActionContext context)
        {
            // This uses the context's portal first and then the current portal settings. It throws
            // if neither is available.
            var portal = context.Portal ?? DotNetNuke.Entities.Portals.PortalController.Instance.GetCurrentPortalSettings() ?? throw new Exception("Invalid portal.");

            // The raw parameter must be non-empty. GetUser's logged-in-user fallback is therefore
            // reached only when the tokens expand to blank.
            if (string.IsNullOrEmpty(UserIdentifier))
                throw new InternalException("No user identifier was provided.", null);

            var userInfo = GetUser(context, portal.PortalId, context.ApplyAllTokens(UserIdentifier));

            var updatedUsername = string.IsNullOrEmpty(NewUserName) ? string.Empty : context.ApplyAllTokens(NewUserName);
            if (string.IsNullOrEmpty(updatedUsername))
                throw new InternalException("No new username provided.", null);

            // The arguments are passed in this order as the stored procedure's parameters: user id
            // first, then the new username.
            List<object> args = new List<object>() {
                userInfo.UserID,
                updatedUsername
            };
            try
            {
                // "{databaseOwner}" and "{objectQualifier}" are resolved to the installation's
                // schema owner and table prefix before the procedure is called.
                DotNetNuke.Data.PetaPoco.PetaPocoHelper.ExecuteNonQuery(DbConnectionResolver.Default.ConnectionString, CommandType.StoredProcedure, DbConnectionResolver.ResolveDbOwnerAndPrefix("{databaseOwner}[{objectQualifier}ChangeUsername]"), args.ToArray());
            }
            catch (Exception e)
            {
                // Any database error is wrapped, and the original exception is kept as the inner
                // exception.
                throw new InternalException("Failed to execute ChangeUsername stored procedure. See inner exception for details.", $"Something went wrong. Please contact the site administrator if the problem persists.", e);
            }

            // The cache is cleared once the rename succeeds.
            CacheService.ClearCache();

            return null;
        }

        /// <summary>
        /// A non-blank identifier must match a user on this portal, or the method throws.
        /// Superusers that carry a portal id are refused rather than renamed.
        /// </summary>
        private UserInfo GetUser(ActionContext context, int portalId, string userIdentifier)
        {
            if (string.IsNullOrWhiteSpace(userIdentifier))
            {
                if (context.User == null || context.User.UserID <= 0)
                    throw new InternalException("There is no user logged in.", $"Something went wrong. Please contact the site administrator if the problem persists.");
                return context.User;
            }
            var userInfo = UserService.FindOnPortal(userIdentifier, portalId);
            if (userInfo == null)
                throw new InternalException($"Could not find an user with the provided identifier: '{UserIdentifier}', tokenized value: '{userIdentifier}'.", $"Something went wrong. Please contact the site administrator if the problem persists.");

            if (userInfo.IsSuperUser && userInfo.PortalID != Null.NullInteger)
                throw new InternalException("You're not allowed to change the Username of a SuperUser.", $"Something went wrong. Please contact the site administrator if the problem persists.");
            return userInfo;
        }
    }
}
