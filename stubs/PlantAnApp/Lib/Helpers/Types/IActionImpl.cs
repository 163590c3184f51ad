// Stand-in for the application framework's action contract (PlantAnApp): the engine creates an
// IActionImpl, binds its [ActionParameter] properties, calls Init and then Execute.
namespace PlantAnApp.Lib.Helpers.Types
{
    public interface IActionImpl
    {
        void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings);

        IActionResult Execute(ActionContext context);
    }

    /// <summary>
    /// A result ends the action list it is returned in and is handed to the caller.
    /// </summary>
    public interface IActionResult
    {
    }
}
