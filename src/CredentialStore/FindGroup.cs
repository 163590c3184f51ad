/*
 * Looks up a credential group by connector type and group name and writes the group's id to an
 * output token, under the security feature flag. An unknown type throws, while a missing group is
 * not treated as an error.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using System;
using System.Net.Http;

namespace SelteRo.Common.Actions.CredentialStore
{
    public class FindGroup : InjectableFeatureLock, IActionImpl
    {
        [IoCService]
        private IConnectorStoreService ConnectorStoreService { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string Type { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string GroupName { get; set; }

        /// <summary>
        /// This is optional; when it is empty or whitespace, nothing is written.
        /// </summary>
        [ActionParameter(IsOutputToken = true)]
        public string OutputToken { get; set; }

        /// <inheritdoc/>
        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Security;
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            // Nothing to initialize
        }

        public IActionResult Execute(ActionContext context)
        {
            // Get type
            if (!ConnectorStoreService.TryGetConnectorType(Type, out var connectorType))
            {
                throw new Exception("Could not find the connector type with the provided name.");
            }

            // Get group
            {
                // The lookup's boolean result is ignored; when no group matches, connectorGroup is
                // null and the token receives null. The resolved type's Name is passed rather than
                // the raw Type parameter.
                ConnectorStoreService.TryGetGroup(connectorType.Name, GroupName, out var connectorGroup);
                if (!OutputToken.IsNullOrWhitespace())
                    context[OutputToken] = connectorGroup?.Id;
            }

            //Reply
            return null;
        }
    }
}
