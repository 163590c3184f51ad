/*
 * Action that forwards tab-switch parameters to a TabsProChangeTab client action and returns the
 * JavaScript it generates as an ExecuteJavascript result. Init creates and initializes the client,
 * so it must run before Execute. Execute copies the module identifier, tab id, Refresh flag and
 * Params onto the client on each call. The AndContinue subclass wraps a non-null result in
 * ActionResultAndContinue.
 */
using SelteRo.Common.Actions.ClientActions;
using SelteRo.Common.Lib;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using System.Collections.Generic;
using TabsProChangeTabClient = SelteRo.Common.Actions.ClientActions.TabsProChangeTab;

namespace SelteRo.Common.Actions
{
    public class TabsProChangeTab : IActionImpl
    {
        private TabsProChangeTabClient clientTabsProChangeTab;

        /// <summary>
        /// Bound under the parameter name "TabsProModuleID"; like TabId, it is marked required.
        /// </summary>
        [ActionParameter(Name = "TabsProModuleID", ApplyTokens = true, IsRequired = true)]
        public string TabsProModuleIdOrGuid { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public int TabId { get; set; }

        [ActionParameter]
        public bool Refresh { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public IDictionary<string, string> Params { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            this.clientTabsProChangeTab = new TabsProChangeTabClient();
            this.clientTabsProChangeTab.Init(actionTypeSettings, actionSettings);
        }

        public virtual IActionResult Execute(ActionContext context)
        {
            // All four values are copied on every call, so the client always sees the latest bound
            // parameters.
            this.clientTabsProChangeTab.TabsProModuleIdOrGuid = TabsProModuleIdOrGuid;
            this.clientTabsProChangeTab.TabId = TabId;
            this.clientTabsProChangeTab.Refresh = Refresh;
            this.clientTabsProChangeTab.Params = Params;

            // Only the ExecutableCode of the client's result is kept.
            var jsActionRes = this.clientTabsProChangeTab.Execute(context) as ClientActionResult;

            return new ExecuteJavascript()
            {
                JsCode = jsActionRes.ExecutableCode
            };
        }
    }

    public class TabsProChangeTabAndContinue : TabsProChangeTab
    {
        public override IActionResult Execute(ActionContext context)
        {
            // A null result passes through unchanged, without the continue wrapper.
            var originalActionResult = base.Execute(context);

            if (originalActionResult != null)
            {
                return new ActionResultAndContinue(originalActionResult);
            }

            return null;
        }
    }
}
