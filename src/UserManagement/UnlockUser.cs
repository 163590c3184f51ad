/*
 * Unlocks a locked-out user found by identifier on the context portal. If an output token name is
 * set, it receives "false" first and is changed only when an unlock is attempted. It then holds
 * the lowercased result, "true" or "false". Users that are not locked out leave it at "false".
 */
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Entities.Users;
using PlantAnApp.Exceptions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.UserManagement
{
	public class UnlockUser : SelteRo.Common2.EntryPoint.InjectableFeatureLock, IActionImpl
	{
		public override Feature GetFeature(object actionInfo) => FeatureFlags.Users;

		[IoCService]
		protected IUserService UserService { get; set; }

		[ActionParameter(ApplyTokens = true)]
		public string UserIdentifier { get; set; }

		[ActionParameter(IsOutputToken = true)]
		public string ResultTokenName { get; set; }

		public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
		{
		}

		public IActionResult Execute(ActionContext context)
		{
			if (!ResultTokenName.IsNullOrWhitespace()) {
				context[ResultTokenName] = "false";
			}

			// A missing user throws an InternalException whose admin message names the identifier
			// and whose user message stays generic.
			var user = UserService.FindOnPortal(UserIdentifier, context.Portal.PortalId);
			if (user == null) {
				throw new InternalException($"Could not find an user with the provided identifier: '{UserIdentifier}'.", "Something went wrong. Please contact the site administrator if the problem persists.");
			}

			if (!user.Membership.LockedOut) {
				return null;
			}

			var unlocked = DotNetNuke.Entities.Users.UserController.UnLockUser(user);

			if (!ResultTokenName.IsNullOrWhitespace()) {
				context[ResultTokenName] = unlocked.ToString().ToLower();
			}

			return null;

		}
	}
}
