/*
 * Shows the same toast as ShowToast but wraps the script result in ActionResultAndContinue,
 * returning null only when the base returns nothing.
 */
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Message
{
    public class ShowToastAndContinue : ShowToast
    {
        public override IActionResult Execute(ActionContext context)
        {
            var result = base.Execute(context);

            if (result != null)
                return new ActionResultAndContinue(result);

            return null;
        }
    }
}
