using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Result
{
    /// <summary>
    /// A result that asks the caller to do nothing; being non-null, it ends the action list.
    /// </summary>
    public class NoOp : IActionResult
    {
    }
}
