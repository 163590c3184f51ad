using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Types;
using SelteRo.Common.Lib;

namespace SelteRo.Common.Actions.ClientActions
{
    /// <summary>
    /// A client action: the page's script runs the action of the same type name with the values
    /// that PopulateClientContext puts in ClientContext, e.g.
    /// clientActions.run("TabsProChangeTab", {"TabsProModuleID":12,"TabId":2,...});
    /// </summary>
    public abstract class ClientActionImplBase : JavascriptActionImplBase
    {
        protected SettingsDictionary ClientContext { get; set; }

        protected abstract void PopulateClientContext(ActionContext context);

        protected override string GetExecutableCode(ActionContext context)
        {
            PopulateClientContext(context);
            return "clientActions.run(" + JsonConvert.SerializeObject(GetType().Name) + ", " + JsonConvert.SerializeObject(ClientContext) + ");";
        }
    }
}
