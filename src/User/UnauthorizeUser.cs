/*
 * Marks the context's current user and each user listed by id in the context as not approved, and
 * saves each change through UserController.UpdateUser; users without an id above zero or without
 * membership data are skipped.
 */
using System;
using DotNetNuke.Entities.Users;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Types;
using DotNetNuke.Entities.Profile;


namespace SelteRo.Common.Actions.User
{
	public class UnauthorizeUser : FeatureLock, IActionImpl
	{
        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Users;
        }

	    public void Init(StringsDictionary settings, SettingsDictionary parameters)
		{
		}

		public IActionResult Execute(ActionContext context)
		{
			if (context.Portal == null)
				throw new ArgumentException("There is no Portal set for current context.");

            // The current user is saved under the context portal's id, while listed users below
            // are saved under their own PortalID.
            if (context.User != null && context.User.UserID > 0 && context.User.Membership != null)
            {
				context.User.Membership.Approved = false;
				UserController.UpdateUser(context.Portal.PortalId, context.User);
            }

			foreach (int id in context.Users)
			{
				var user = UserController.GetUserById(context.Portal == null ? -1 : context.Portal.PortalId, id);
				if (user != null && user.UserID > 0 && user.Membership != null)
				{
					user.Membership.Approved = false;
                    UserController.UpdateUser(user.PortalID, user);
				}
			}

			return null;
		}
	}
}
