/*
 * Variants of the basic API-call action that create a ShowTabsProMivovoApiCall client and also
 * pass ModalSettings to it. Execute sets ModalSettings on the client, then lets the base class
 * copy the remaining parameters and run it. The AndContinue subclass wraps any non-null result in
 * ActionResultAndContinue.
 */
using SelteRo.Common.Actions.ClientActions;
using SelteRo.Common.Lib;
using PlantAnApp.Lib.Helpers.Types;
using BasicMivovoApiCallClient = SelteRo.Common.Actions.ClientActions.BasicMivovoApiCall;
using ShowTabsProMivovoApiCallClient = SelteRo.Common.Actions.ClientActions.ShowTabsProMivovoApiCall;

namespace SelteRo.Common.Actions
{
    public class ShowTabsProMivovoApiCall : BasicMivovoApiCall
    {
        [ActionParameter(Name = "ModalSettings", ApplyTokens = true)]
        public string ModalSettings { get; set; }

        protected override BasicMivovoApiCallClient CreateClientAction()
        {
            return new ShowTabsProMivovoApiCallClient();
        }

        /// <summary>
        /// The cast depends on Init having created the client through the override above, so Init
        /// must run first.
        /// </summary>
        public override IActionResult Execute(ActionContext context)
        {
            (clientBasicMivovoApiCall as ShowTabsProMivovoApiCallClient).ModalSettings = ModalSettings;

            return base.Execute(context);
        }
    }

    public class ShowTabsProMivovoApiCallAndContinue : ShowTabsProMivovoApiCall
    {
        public override IActionResult Execute(ActionContext context)
        {
            var originalActionResult = base.Execute(context);

            if (originalActionResult != null)
            {
                return new ActionResultAndContinue(originalActionResult);
            }

            return null;
        }
    }
}
