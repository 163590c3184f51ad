/*
 * Deletes a credential store entry by id, under the security feature flag. EntryId is resolved and
 * converted to a Guid, and a false result from the store is turned into an exception.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using System;
using System.Linq;
using System.Net.Http;

namespace SelteRo.Common.Actions.CredentialStore
{
    public class DeleteEntry : InjectableFeatureLock, IActionImpl
    {
        [IoCService]
        private IConnectorStoreService ConnectorStoreService { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string EntryId { get; set; }

        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Security;
        }

        public IActionResult Execute(ActionContext context)
        {
            // The store reports failure through its return value, so the action's caller only sees
            // the failure because of this throw.
            if (!ConnectorStoreService.DeleteConnector(EntryId.Cast<Guid>()))
                throw new Exception("An error occurred while deleting the entry. Maybe the entry id does not exist.");

            return null;
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            // Nothing to initialize
        }
    }
}
