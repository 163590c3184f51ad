/*
 * Returns a NoOp result; being non-null, it ends an enclosing LoopActions, which passes it up.
 */
using SelteRo.Common.Actions.Result;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Flow
{
    public class StopExecution : IActionImpl
    {
        public IActionResult Execute(ActionContext context)
        {
            return new NoOp();
        }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }
    }
}
