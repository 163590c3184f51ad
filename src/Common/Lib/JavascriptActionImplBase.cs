using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Lib
{
    /// <summary>
    /// An action whose work is done in the browser: its result is the JavaScript to run there.
    /// </summary>
    public abstract class JavascriptActionImplBase : IActionImpl
    {
        public virtual void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            return new ClientActionResult { ExecutableCode = GetExecutableCode(context) };
        }

        protected abstract string GetExecutableCode(ActionContext context);
    }

    public class ClientActionResult : IActionResult
    {
        public string ExecutableCode { get; set; }
    }
}
