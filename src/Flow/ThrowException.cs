/*
 * Stops the action flow by throwing an InternalException that carries the token-resolved admin and
 * friendly messages.
 */
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Flow
{
    public class ThrowException : IActionImpl
    {
        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string AdminMessage { get; set; }

        [ActionParameter(ApplyTokens = true, Scope = eActionParameterScope.JavaScriptOnly)]
        public string FriendlyMessage { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Inside ExecuteActions or LoopActions, this exception reaches their OnError handling
            // like any other failure.
            throw new InternalException(AdminMessage, FriendlyMessage);
        }
    }
}
