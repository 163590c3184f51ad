/*
 * Creates a credential-store entry from an action's settings. Init reads which action-setting keys
 * hold the entry name, the id output token, the group and the user, and keeps every other setting
 * as the entry's data. Execute resolves tokens in these values, saves the entry in the group
 * through the connector store service and, when an output token name was given, writes the new
 * entry's id into the context. GetFeature takes the licensing feature from the type handler of the
 * connector type named in the group parameter's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common2;
using SelteRo.Common2.IoC;
using PlantAnApp.Connectors.Models;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.CredentialStore
{
    public class AddEntry : SelteRo.Common2.EntryPoint.InjectableFeatureLock, IActionImpl
    {
        [IoCService]
        private IConnectorStoreService ConnectorStoreService { get; set; }

        private string entryName;
        private string groupId;
        private string entryIdTokenName;
        private SettingsDictionary data;
        private string userId;

        public override PlantAnApp.Licensing.Model.Feature GetFeature(object actionInfo)
        {
            if (!(actionInfo is IActionInfoBase actionBase))
            {
                throw new Exception("Could not get action info for feature");
            }

            var aDef = actionBase.Definition;

            // The definition's GroupParam setting names the parameter whose TypeName setting
            // selects the connector type handler.
            aDef.Settings.TryGetValue("GroupParam", out string gParamName);
            if (gParamName == null)
            {
                throw new Exception("Could not get GroupParam for Feature of '" + actionBase.Definition.Id + "'");
            }

            // First throws if no parameter has the id named by GroupParam, so that case fails
            // before the TypeName check.
            aDef.Parameters.First(p => p.Id == gParamName).Settings.TryGetValue("TypeName", out object gTypeName);
            if (gTypeName == null)
            {
                throw new Exception("Could not get TypeName for Feature of '" + actionBase.Definition.Id + "'");
            }

            IConnectorTypeHandler typeHandler = ConnectorStoreService.GetTypeHandler(gTypeName.ToString());
            if (typeHandler == null)
            {
                throw new Exception("Could not get Type handler for Feature of '" + actionBase.Definition.Id + "'");
            }

            return typeHandler.GetFeature();
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            // Each value is found in two steps: the type settings give the key and the action
            // settings hold the value under that key. For example, if EntryNameParam is "Title",
            // entryName is the value of actionSettings["Title"].
            string eNameParam = actionTypeSettings.GetValue<string>("EntryNameParam");
            entryName = actionSettings.GetValue<string>(eNameParam);

            string eIdParam = actionTypeSettings.GetValue<string>("EntryIdParam");
            entryIdTokenName = actionSettings.GetValue<string>(eIdParam);

            string groupParam = actionTypeSettings.GetValue<string>("GroupParam");
            groupId = actionSettings.GetValue<string>(groupParam);

            string userIdParam = actionTypeSettings.GetValue<string>("UserIdParam");
            userId = actionSettings.GetValue<string>(userIdParam);


            // Get the parameters supplied by the user
            List<string> skipList = new List<string>() { eNameParam, eIdParam, groupParam, userIdParam };
            // remove the mandatory specific parameters
            data = new SettingsDictionary(actionSettings.Where(kvp => false == skipList.Contains(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
        }

        public IActionResult Execute(ActionContext context)
        {
            entryName = context.ApplyAllTokens(entryName);
            // The group id falls back to -1 when the resolved text cannot be cast, and -1 is then
            // rejected.
            var groupId = context.ApplyAllTokens(this.groupId).Cast<int>(-1);
            var userId = context.ApplyAllTokens(this.userId).Cast<int?>();

            if (groupId == -1)
            {
                throw new Exception("Invalid GroupId");
            }

            // Tokenize the data the user wants to enter in the credentials store 
            foreach (var key in data.Keys.ToList())
            {
                data[key] = context.ApplyAllTokens(data[key].ToStringOrDefault(""));
            }

            ConnectorStoreService.TryGetGroup(groupId, out ConnectorGroup grp);
            var newEntry = ConnectorStoreService.SaveEntry(new ConnectorInfo { Group = grp, Title = entryName, UserId = userId }, data);

            // Surrounding brackets are stripped, so "[NewId]" and "NewId" both write the token
            // NewId.
            entryIdTokenName = entryIdTokenName?.TrimStart('[').TrimEnd(']');
            if (!string.IsNullOrWhiteSpace(entryIdTokenName))
            {
                context[entryIdTokenName] = newEntry.Id;
            }

            // The action returns no result; its only effects are the saved entry and the optional
            // id token.
            return null;
        }
    }
}
