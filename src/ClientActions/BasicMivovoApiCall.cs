/*
 * Builds the data handed to the client side of an action. Init reads a comma-separated list of
 * setting names from the action type settings and copies each one's value from the action settings
 * into exposedParameters. PopulateClientContext then has AddAdditionalDataToExposedParameters add
 * the resolved module id and the token-applied Params, and wraps the dictionary as ClientContext.
 * Subclasses override that hook to change what is added. Init must run first, because it creates
 * the dictionary.
 */
using SelteRo.Common.ItemDataSources;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Actions.ClientActions
{
    public class BasicMivovoApiCall : ClientActionImplBase
    {
        [ActionParameter(Name = "ModuleId", ApplyTokens = true)]
        public string ModuleIdOrGuid { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public IDictionary<string, string> Params { get; set; }

        public override void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            base.Init(actionTypeSettings, actionSettings);
            // A missing ExposedParameters setting becomes an empty string, which gives an empty
            // dictionary. "A, B" yields the keys A and B. A name listed twice makes ToDictionary
            // throw.
            exposedParameters = (actionTypeSettings.GetValue<string>("ExposedParameters", null) ?? "")
                .SplitAndTrim(',', StringSplitOptions.RemoveEmptyEntries)
                .ToDictionary(paramName => paramName, paramName => (object)actionSettings.GetValue<dynamic>(paramName));
        }

        /// <summary>
        /// The same dictionary is written to on every PopulateClientContext call, so keys added
        /// earlier stay in it.
        /// </summary>
        protected IDictionary<string, object> exposedParameters;

        protected virtual void AddAdditionalDataToExposedParameters(ActionContext context)
        {
            int moduleId;
            if (!Modules.TryConvertParameterValueToModuleId(ModuleIdOrGuid, out moduleId))
                throw new Exception("Could not determine ModuleId to execute the action. Expected int or Guid, received '" + ModuleIdOrGuid + "'.");

            // This overwrites any exposed setting that is also named ModuleId.
            exposedParameters["ModuleId"] = moduleId;
            // When Params is null the entry is null. Keys and values are token-applied before
            // grouping, so if two keys resolve to the same text, the later pair's value wins.
            exposedParameters["Params"] = Params?
                .Select(kvp => new KeyValuePair<string, string>(context.ApplyAllTokens(kvp.Key), context.ApplyAllTokens(kvp.Value)))
                .GroupBy(kvp => kvp.Key)
                .Select(grp => grp.Last())
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        protected override void PopulateClientContext(ActionContext context)
        {
            AddAdditionalDataToExposedParameters(context);
            base.ClientContext = new SettingsDictionary(exposedParameters);
        }
    }
}
