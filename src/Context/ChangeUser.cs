/*
 * Switches the action context's current user: Id is resolved against the context's tokens, looked
 * up on the context's portal, and the lookup's return value replaces context.User.
 */
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.Context
{
    /// <summary>
    /// Changes/sets the current user execution context to the provided user identified by his Id
    /// </summary>
    public class ChangeUser : IoCInjectable, IActionImpl
    {
        #region IoC services

        [IoCServiceAttribute]
        protected IUserService UserService { get; set; }
        #endregion IoC services

        [ActionParameter(Scope = eActionParameterScope.Global)]
        public string Id { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Only the context's own portal is searched, unlike LoadUser, which can search every
            // portal.
            context.User = UserService.FindOnPortal(context.ApplyAllTokens(Id, null), context.Portal.PortalId);
            return null;
        }
    }
}
