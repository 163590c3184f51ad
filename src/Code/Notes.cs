using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Code
{
    /// <summary>
    /// Disabled mode action used as comment
    /// </summary>
    public class Notes : IActionImpl
    {
        /// <summary>
        /// Has no settings; the action only serves as an inert note in a workflow.
        /// </summary>
        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Does nothing, so placing it anywhere never changes the run.
            return null;
        }
    }
}
