/*
 * Always targets the module the action runs in. It overwrites ModuleIdOrGuid with the current
 * module's id before the base method reads it, so any configured ModuleId is ignored.
 */
using SelteRo.Common.ItemDataSources;
using Newtonsoft.Json.Linq;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.ClientActions
{
    public class InModuleMivovoApiCall : BasicMivovoApiCall
    {
        protected override void AddAdditionalDataToExposedParameters(ActionContext context)
        {
            ModuleIdOrGuid = context.Module.ModuleID.ToString();
            base.AddAdditionalDataToExposedParameters(context);
        }
    }
}
