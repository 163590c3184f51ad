/*
 * Creates a credential group of a named connector type and can publish the new group's id as a
 * token. The action is licensed under the security feature flag. Execute resolves the type, adds
 * the group, and writes its id when an output token name is given.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using System;
using System.Net.Http;

namespace SelteRo.Common.Actions.CredentialStore
{
    public class AddGroup : InjectableFeatureLock, IActionImpl
    {
        [IoCService]
        private IConnectorStoreService ConnectorStoreService { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string Type { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string GroupName { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string GroupIdTokenName { get; set; }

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
            // Get type
            if (!ConnectorStoreService.TryGetConnectorType(Type, out var connectorType))
            {
                // An unknown type stops the action before any group is created.
                throw new Exception("Could not find the credential type with the provided name.");
            }

            // Add group
            var connectorGroup = ConnectorStoreService.AddGroup(connectorType.Id, GroupName);
            // An empty or whitespace-only token name skips the output, so the group is still
            // created but its id is not published.
            if (!GroupIdTokenName.IsNullOrWhitespace())
                context[GroupIdTokenName] = connectorGroup.Id;

            //Reply
            return null;
        }
    }
}
