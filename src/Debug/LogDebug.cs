/*
 * Writes the token-expanded Message to the action context's log at DEBUG level and returns no
 * result.
 */
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Logging;

namespace SelteRo.Common.Actions.Debug
{
    public class LogDebug : IActionImpl
    {
        
        /// <summary>
        /// The message to log.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Configuration, ApplyTokens = true)]
        public string Message { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters){ }
        public IActionResult Execute(ActionContext context)
        {
            context.Log(eLogLevel.DEBUG, Message);
            return null;
        }
    }
}
