/*
 * Resolves the module id the same way as the base class but does not call the base method, so
 * Params never reach the client. Instead it adds ModalSettings, parsed as a JSON object.
 */
using SelteRo.Common.ItemDataSources;
using Newtonsoft.Json.Linq;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System;

namespace SelteRo.Common.Actions.ClientActions
{
    public class ShowGridMivovoApiCall : BasicMivovoApiCall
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
                // A null or empty value leaves any ModalSettings entry copied from the exposed
                // settings unchanged.
                if (!string.IsNullOrEmpty(ModalSettings))
                    exposedParameters["ModalSettings"] = JObject.Parse(ModalSettings);

            }
            catch (Exception exc)
            {
                // Any parse failure is wrapped here, including JSON that is not an object, such as
                // an array.
                throw new Exception("Could not parse the Listing Modal Settings", exc);
            }


        }
    }
}
