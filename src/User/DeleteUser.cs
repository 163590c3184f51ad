/*
 * Deletes each user listed in context.Users. By default it sets IsDeleted and saves through
 * UserController.UpdateUser. When HardDelete is set, the local HardDeleteUser function removes the
 * row from the Users table, then the membership record. It also clears portal and user caches for
 * the context portal and for the user's own portal. A portal on the context is required; ids with
 * no matching user are skipped.
 */
using SelteRo.Common2.EntryPoint;
using PlantAnApp.Ioc;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Orm.Db.Services;
using System;
using System.Data;
using System.Web.Security;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Data;
using DotNetNuke.Data.PetaPoco;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Membership;
using PlantAnApp.Exceptions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using PlantAnApp.Lib.Orm;
using Membership = System.Web.Security.Membership;

namespace SelteRo.Common.Actions.User
{
    public class DeleteUser : PlantAnApp.Licensing.FeatureLock, IActionImpl
    {
        #region FeatureLock

        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Users;
        }

        #endregion

        [ActionParameter]
        public bool HardDelete { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            void HardDeleteUser(UserInfo user, int portalId)
            {
                // Doubled braces leave literal "{databaseOwner}" and "{objectQualifier}"
                // placeholders, which ResolveDbOwnerAndPrefix replaces; the integer user id is
                // inserted directly.
                var query = "DElETE FROM " + $"{{databaseOwner}}[{{objectQualifier}}Users] WHERE UserID = {user.UserID}";
                var connectionResolver = RootContainer.ServiceResolver.Invoke().Resolve<IDbConnectionResolver>();
                PetaPocoHelper.ExecuteNonQuery(connectionResolver.Default.ConnectionString, CommandType.Text, connectionResolver.ResolveDbOwnerAndPrefix(query));

                // Caches are cleared after the row is deleted, so later reads go back to the
                // database.
                DataCache.ClearPortalCache(portalId, false);
                DataCache.ClearUserCache(portalId, user.Username);

                if (user.PortalID != portalId)
                {
                    DataCache.ClearPortalCache(user.PortalID, false);
                    DataCache.ClearUserCache(user.PortalID, user.Username);
                }

                // Runs last; the second argument asks Membership to delete the user's related data
                // as well.
                Membership.DeleteUser(user.Username, true);
            }

            // Checked before any user is touched.
            if (context.Portal == null)
                throw new ArgumentException("There is no Portal set for current context.");

            foreach (var userId in context.Users)
            {
                var user = UserController.GetUserById(context.Portal.PortalId, userId);
                if (user != null && user.UserID > 0)
                {
                    if (this.HardDelete)
                    {
                        HardDeleteUser(user, context.Portal.PortalId);
                    }
                    else
                    {
                        // A soft delete only sets the flag and saves; the user record remains.
                        user.IsDeleted = true;
                        UserController.UpdateUser(context.Portal.PortalId, user);
                    }
                }
            }

            return null;
        }
    }
}
