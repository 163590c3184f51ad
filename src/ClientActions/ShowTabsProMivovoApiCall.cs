/*
 * Resolves the module id like the base class but skips the base method, so Params are not sent. It
 * adds ModalSettings parsed as a JSON object.
 */
using SelteRo.Common.ItemDataSources;
using Newtonsoft.Json.Linq;
using PlantAnApp.Lib.Helpers.Types;
using System;

namespace SelteRo.Common.Actions.ClientActions
{
    public class ShowTabsProMivovoApiCall : BasicMivovoApiCall
    {
        [ActionParameter(Name = "ModalSettings", ApplyTokens = true)]
        public string ModalSettings { get; set; }

        protected override void AddAdditionalDataToExposedParameters(ActionContext context)
        {
            int moduleId;
            if (!Modules.TryConvertParameterValueToModuleId(ModuleIdOrGuid, out moduleId))
                throw new Exception("Could not determine ModuleId to execute the action. Expected int or Guid, received '" + ModuleIdOrGuid + "'.");

            exposedParameters["ModuleId"] = moduleId;

            try
            {
                // A null or empty value leaves any exposed ModalSettings entry in place.
                if (!string.IsNullOrEmpty(ModalSettings))
                    exposedParameters["ModalSettings"] = JObject.Parse(ModalSettings);

            }
            catch (Exception exc)
            {
                // Text that is not a JSON object, such as an array, also ends up here.
                throw new Exception("Could not parse the TabsPro Modal Settings", exc);
            }


        }
    }
}
