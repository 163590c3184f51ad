/*
 * Runs the base JavaScript action, wraps a non-null result in ActionResultAndContinue, and passes
 * null through unchanged.
 */
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Code
{
    public class ExecuteJsCodeAndContinue : ExecuteJsCode
    {
        public override IActionResult Execute(ActionContext context)
        {
            var output = base.Execute(context);

            if (output != null)
            {
                return new ActionResultAndContinue(output);
            }

            return null;
        }
    }
}
