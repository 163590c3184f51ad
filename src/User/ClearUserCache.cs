/*
 * Clears cached data for a user named by a token, for the current context user, or for both.
 * Execute applies tokens to UserToken, finds the user through the injected UserService, and throws
 * when none matches. When ClearUsersFromContext is set, it then also clears the current user.
 * ClearCache clears the entry for the context portal and, when the user belongs to another portal,
 * for that portal as well. The action is gated by the Users feature flag.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using PlantAnApp.Lib.Helpers.Types;
using DotNetNuke.Entities.Users;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Exceptions;
using DotNetNuke.Common.Utilities;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;

namespace SelteRo.Common.Actions.User
{
    public class ClearUserCache : InjectableFeatureLock, IActionImpl
    {
        #region FeatureLock

        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Users;
        }

        #endregion
        [IoCService]
        protected IUserService UserService { get; set; }

        [ActionParameter]
        public string UserToken { get; set; }

        [ActionParameter]
        public bool ClearUsersFromContext { get; set; }

        public IActionResult Execute(ActionContext context)
        {
            // Without a portal on the context, -1 is used for both the lookup and the cache
            // clearing.
            var portalId = context.Portal?.PortalId ?? -1;

            if (!string.IsNullOrEmpty(UserToken))
            {
                var tokenizedUserToken = context.ApplyAllTokens(UserToken);
                var userFromToken = this.UserService.FindOnPortal(tokenizedUserToken, portalId);

                // A missing user or a UserID of zero or less counts as not found; the error shows
                // both the raw and the tokenized identifier.
                if (userFromToken == null || userFromToken.UserID <= 0)
                {
                    throw new InternalException(
                        message:
                        $"Could not find an user on portal '{portalId}' with the provided identifier: '{UserToken}', tokenized value: '{tokenizedUserToken}'.",
                        userMessage:
                        "Something went wrong. Please contact the site administrator if the problem persists.");
                }

                ClearCache(portalId, userFromToken);
            }

            // Independent of UserToken, so one call can clear two users.
            if (ClearUsersFromContext && context.User != null)
            {
                ClearCache(portalId, context.User);
            }

            return null;
        }

        private void ClearCache(int portalId, UserInfo user)
        {
            DataCache.ClearUserCache(portalId, user.Username);

            // For example, context portal 0 and a user on portal 2 clear both entries; the same
            // portal is cleared once.
            if (portalId != user.PortalID)
            {
                DataCache.ClearUserCache(user.PortalID, user.Username);
            }
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }
    }
}
