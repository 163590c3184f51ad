/*
 * Reads one credential store entry and copies its details into context tokens, under the security
 * feature flag. GetCredentialEntry picks the entry either from the CredentialEntry Guid in ByName
 * mode or from the EntryId text. Execute then writes fixed CredentialEntryInfo tokens plus one
 * CredentialEntryData token per data item. When no entry is found, nothing is written.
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
using System.Linq;
using System.Net.Http;

namespace SelteRo.Common.Actions.CredentialStore
{
    public class GetEntry : InjectableFeatureLock, IActionImpl
    {
        [IoCService]
        private IConnectorStoreService ConnectorStoreService { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string EntryId { get; set; }

        [ActionParameter]
        public eSelectionMode SelectionMode { get; set; }

        /// <summary>
        /// This is used only in ByName mode, and EntryId is ignored in that mode.
        /// </summary>
        [ActionParameter]
        public Guid CredentialEntry { get; set; }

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
            // Get credential entry
            var credentialEntry = GetCredentialEntry();

            // Not found
            if (credentialEntry == null)
                return null;

            // Apply results
            context["CredentialEntryInfo:EntryId"] = credentialEntry.Id;
            context["CredentialEntryInfo:EntryName"] = credentialEntry.Title;
            context["CredentialEntryInfo:GroupId"] = credentialEntry.GroupId;
            context["CredentialEntryInfo:GroupName"] = credentialEntry.Group.Name;

            // Include data
            foreach (var data in credentialEntry.Data)
            {
                // Each data key becomes its own token; for example, a data key "Host" is available
                // as CredentialEntryData:Host.
                context["CredentialEntryData:" + data.Key] = data.Value;
            }

            return null;
        }

        #region Helpers

        private PlantAnApp.Connectors.Models.ConnectorInfo GetCredentialEntry()
        {
            // By name
            if (SelectionMode == eSelectionMode.ByName)
            {
                // Both lookups pass false as the second argument; a missing entry leaves entry
                // null, which Execute treats as not found.
                ConnectorStoreService.TryGetConnector(CredentialEntry, false, out var entry);
                return entry;
            }

            // By id
            if (!string.IsNullOrEmpty(EntryId))
            {
                ConnectorStoreService.TryGetConnector(EntryId.Cast<Guid>(), false, out var entry);
                return entry;
            }

            // No results
            return null;
        }
        #endregion
    }
}
