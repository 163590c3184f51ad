/*
 * Finds the id of the credential entry a user owns within a named connector type and group, and
 * writes it to a required output token, under the security feature flag. Execute resolves the
 * user, then the type, then the group, and throws at the first one that cannot be found. Only a
 * missing entry is tolerated, and in that case the token is set to null.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using System;
using System.Net.Http;

namespace SelteRo.Common.Actions.CredentialStore
{
    public class GetUserEntry : InjectableFeatureLock, IActionImpl
    {
        [IoCService]
        protected IUserService UserService { get; set; }

        [IoCService]
        private IConnectorStoreService ConnectorStoreService { get; set; }

        [ActionParameter]
        public bool UseCurrentUser { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string UserId { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string TypeName { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string GroupName { get; set; }

        [ActionParameter(IsOutputToken = true, IsRequired = true)]
        public string OutputEntryId { get; set; }

        /// <inheritdoc/>
        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Security;
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            //No initialization is needed
        }

        public IActionResult Execute(ActionContext context)
        {
            // Get user id
            var userId = UseCurrentUser ? context.User.UserID : (UserService.FindOnPortal(UserId, context.PortalSettings.PortalId)?.UserID ?? -1);
            if (userId < 0)
            {
                throw new Exception("Could not identify the provided user.");
            }

            // Get type
            if (!ConnectorStoreService.TryGetConnectorType(TypeName, out var connectorType))
            {
                throw new Exception("No connector type with name '" + TypeName + "' found.");
            }

            // Get group
            if (!ConnectorStoreService.TryGetGroup(connectorType.Name, GroupName, out var connectorGroup))
            {
                throw new Exception("No connector group with name '" + GroupName + "' found.");
            }

            // Get entry
            ConnectorStoreService.TryGetUserConnector(connectorGroup.Id, userId, false, out var connectorInfo);
            context[OutputEntryId] = connectorInfo?.Id;

            // Reply
            return null;
        }
    }
}
