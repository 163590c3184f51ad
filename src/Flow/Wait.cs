/*
 * Pauses the running request thread for a given number of milliseconds, then returns no result so
 * the flow continues.
 */
using System.Threading;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Flow
{
    public class Wait : IActionImpl
    {
        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string TimeMs { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            int time;
            // A failed parse leaves time at 0, so empty, non-numeric, zero or negative values skip
            // the sleep.
            int.TryParse(TimeMs, out time);
            if (time > 0)
            {
                Thread.Sleep(time);
            }
            return null;
        }
    }
}
