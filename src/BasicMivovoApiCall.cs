/*
 * Server-side action that hands its work to a client action and returns that client's output as
 * JavaScript to execute. Init builds the client through the overridable CreateClientAction factory
 * and initializes it with the same settings. Execute copies the module identifier and parameters
 * onto the client, runs it, and wraps the executable code it returns in ExecuteJavascript. Init
 * must run before Execute, because the client field is only assigned in Init. The AndContinue
 * subclass wraps a non-null result in ActionResultAndContinue.
 */
using SelteRo.Common.Actions.ClientActions;
using SelteRo.Common.Lib;
using PlantAnApp.Abstractions.Extensions;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using System.Collections.Generic;
using BasicMivovoApiCallClient = SelteRo.Common.Actions.ClientActions.BasicMivovoApiCall;

// ReSharper disable once CheckNamespace
namespace SelteRo.Common.Actions
{
    public class BasicMivovoApiCall : IActionImpl
    {
        /// <summary>
        /// Holds whatever type CreateClientAction returned; subclasses cast it back to their own
        /// client type.
        /// </summary>
        protected BasicMivovoApiCallClient clientBasicMivovoApiCall;

        /// <summary>
        /// Bound under the parameter name "ModuleId" rather than the property name.
        /// </summary>
        [ActionParameter(Name = "ModuleId", ApplyTokens = true)]
        public string ModuleIdOrGuid { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public IDictionary<string, string> Params { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            clientBasicMivovoApiCall = CreateClientAction();
            clientBasicMivovoApiCall.Init(actionTypeSettings, actionSettings);
        }

        /// <summary>
        /// Derived action may override this method instead of <see cref="BasicMivovoApiCall.Init"/>
        /// </summary>
        protected virtual BasicMivovoApiCallClient CreateClientAction()
        {
            return new BasicMivovoApiCallClient();
        }

        public virtual IActionResult Execute(ActionContext context)
        {
            // Values are copied on every Execute, so parameters bound after Init still reach the
            // client.
            clientBasicMivovoApiCall.ModuleIdOrGuid = ModuleIdOrGuid;
            clientBasicMivovoApiCall.Params = Params;

            // Only the ExecutableCode of the client's result is carried into the returned action
            // result.
            var jsActionRes = this.clientBasicMivovoApiCall.Execute(context) as ClientActionResult;

            return new ExecuteJavascript()
            {
                JsCode = jsActionRes.ExecutableCode
            };
        }
    }

    public class BasicMivovoApiCallAndContinue : BasicMivovoApiCall
    {
        public override IActionResult Execute(ActionContext context)
        {
            // Only a non-null result is wrapped; a null result passes through as null.
            var originalActionResult = base.Execute(context);

            if (originalActionResult != null)
            {
                return new ActionResultAndContinue(originalActionResult);
            }

            return null;
        }
    }
}
