/*
 * Saves a credential store entry from action settings. GetFeature ties licensing to the connector
 * type named by the definition's GroupTypeName setting. Init captures the entry id, name, user id
 * and data from settings, and Execute resolves the tokens in them and saves the entry through the
 * connector store.
 */
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using PlantAnApp.Connectors.Models;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using System;
using System.Linq;

namespace SelteRo.Common.Actions.CredentialStore
{
    public class UpdateEntry : InjectableFeatureLock, IActionImpl
    {
        [IoCService]
        private IConnectorStoreService ConnectorStoreService { get; set; }

        #region Action Parameteres

        /// <summary>
        /// Init fills these fields and Execute overwrites them with token-resolved values, so a
        /// second Execute starts from the already-resolved text.
        /// </summary>
        private string entryId;
        private SettingsDictionary data;
        private string entryName;
        private string userId;

        #endregion Action Parameteres

        /// <inheritdoc/>
        public override Feature GetFeature(object actionInfo)
        {
            if (!(actionInfo is IActionInfoBase info))
                throw new Exception("Could not get action info for feature");

            // Find the group type
            info.Definition.Settings.TryGetValue("GroupTypeName", out string typeName);
            // A missing GroupTypeName and an unknown type handler both throw, since the feature
            // cannot be determined without them.
            if (typeName == null)
                throw new Exception("Could not get GroupTypeName for Feature of '" + info.Definition.Id + "'");

            // Get the feature flag for the type
            var typeHandler = ConnectorStoreService.GetTypeHandler(typeName);
            if (typeHandler == null)
                throw new Exception("Could not get Type handler for Feature of '" + info.Definition.Id + "'");

            return typeHandler.GetFeature();
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            // Get entry id
            var strEntryIdKey = actionTypeSettings.GetValue("EntryIdParam", "");
            // actionTypeSettings names which action setting holds each value: with EntryIdParam
            // set to "Entry", entryId is read from the action setting "Entry". A missing value
            // falls back to the empty default.
            entryId = actionSettings.GetValue(strEntryIdKey, "");

            // Get entry name
            var strEntryNameKey = actionTypeSettings.GetValue("EntryNameParam", "");
            entryName = actionSettings.GetValue(strEntryNameKey, "");

            // Get user id
            var strUserIdKey = actionTypeSettings.GetValue("UserIdParam", "");
            userId = actionSettings.GetValue(strUserIdKey, "");

            // Data
            data = new SettingsDictionary(actionSettings.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
        }

        public IActionResult Execute(ActionContext context)
        {
            // Apply tokens
            entryName = context.ApplyAllTokens(entryName, null);
            // Keys are copied to a list first so values can be reassigned during the loop. Every
            // action setting, including the ones mapped to id, name and user, is part of data and
            // gets its tokens applied.
            foreach (var key in data.Keys.ToList())
            {
                data[key] = context.ApplyAllTokens(data[key].ToStringOrDefault(""), null);
            }

            // Update / Add entry
            entryId = context.ApplyAllTokens(entryId, null);
            // Only a non-empty id after token replacement is saved; otherwise the action throws
            // and nothing is written.
            if (!string.IsNullOrEmpty(entryId))
            {
                // Save data
                // An empty or non-numeric user id is cast to int?, letting the entry have no
                // owner.
                var userIdInt = context.ApplyAllTokens(userId, null).Cast<int?>();
                var entry = new ConnectorInfo
                {
                    Id = entryId.Cast<Guid>(),
                    Title = entryName,
                    UserId = userIdInt
                };

                // Save entry & data
                ConnectorStoreService.SaveEntry(entry, data);
            }
            else
            {
                throw new Exception("Data was not saved due to an invalid EntryId!");
            }

            return null;
        }
    }
}
