/*
 * Marks users as approved: first the context's current user, then each id in context.Users, saving
 * each change through UserController.UpdateUser. The action needs a portal on the context and is
 * gated by the Users feature flag through FeatureLock.
 */
using PlantAnApp.Lib.Helpers.Types;
using System;
using DotNetNuke.Entities.Users;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;

namespace SelteRo.Common.Actions.User
{
    public class AuthorizeUser : FeatureLock, IActionImpl
    {
        #region FeatureLock

        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Users;
        }

        #endregion

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Checked first, because the user lookups below use the portal id.
            if (context.Portal == null)
                throw new ArgumentException("There is no Portal set for current context.");

            //Authorize Current User
            if (context.User != null && context.User.UserID > 0 && context.User.Membership != null)
            {
                // Anonymous users (UserID zero or less) and users without membership data are
                // skipped.
                context.User.Membership.Approved = true;
                UserController.UpdateUser(context.Portal.PortalId, context.User);
            }

            //Authorize UserIds
            foreach (var userId in context.Users)
            {
                // Ids that resolve to no user, or to one without membership, are skipped silently.
                var user = UserController.GetUserById(context.Portal.PortalId, userId);
                if (user != null && user.UserID > 0 && user.Membership != null)
                {
                    user.Membership.Approved = true;
                    // Saved under the user's own portal id, although the lookup used the context
                    // portal.
                    UserController.UpdateUser(user.PortalID, user);
                }
            }
            return null;
        }
    }
}
