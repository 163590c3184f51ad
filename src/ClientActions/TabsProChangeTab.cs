/*
 * Builds a new client context for switching a tab. It resolves the target module id and passes
 * TabId, Refresh and the token-applied Params, the last under the key "Qs". Unlike
 * BasicMivovoApiCall, it copies no exposed settings and keeps no state between calls.
 */
using SelteRo.Common.ItemDataSources;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Actions.ClientActions
{
    public class TabsProChangeTab : ClientActionImplBase
    {
        [ActionParameter(Name = "TabsProModuleID", ApplyTokens = true, IsRequired = true)]
        public string TabsProModuleIdOrGuid { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public int TabId { get; set; }

        [ActionParameter]
        public bool Refresh { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public IDictionary<string, string> Params { get; set; }


        /// <summary>
        /// The context is rebuilt from scratch each time, so nothing carries over from a previous
        /// call.
        /// </summary>
        protected override void PopulateClientContext(ActionContext context)
        {
            int moduleId;
            // Throws when the value is neither an int nor a Guid that can be resolved.
            if (!Modules.TryConvertParameterValueToModuleId(TabsProModuleIdOrGuid, out moduleId))
                throw new Exception("Could not determine the TabsPro ModuleId to execute TabsProChangeTab action. Expected int or Guid, received '" + TabsProModuleIdOrGuid + "'.");

            // Qs is null when Params is null. Keys are resolved before grouping: if "[T]" resolves
            // to "a" and "a" also appears, only the value of the later of the two pairs is kept.
            var exposedParameters = new SettingsDictionary
            {
                ["TabsProModuleID"] = moduleId,
                ["TabId"] = TabId,
                ["Refresh"] = Refresh,
                ["Qs"] = Params?
                    .Select(kvp => new KeyValuePair<string, string>(context.ApplyAllTokens(kvp.Key), context.ApplyAllTokens(kvp.Value)))
                    .GroupBy(kvp => kvp.Key)
                    .Select(grp => grp.Last())
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
            };
            base.ClientContext = exposedParameters;
        }
    }
}
