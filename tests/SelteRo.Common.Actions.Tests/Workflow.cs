using System.Collections.Generic;
using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// Runs action lists written as the engine stores them, through ActionEvent and the real binding.
    /// </summary>
    internal static class Workflow
    {
        public static IActionResult Run(ActionContext context, object actions)
        {
            return Event(actions).Execute(context);
        }

        public static ActionEvent Event(object actions)
        {
            return (ActionEvent)ValueConverter.Convert(JsonConvert.SerializeObject(actions), typeof(ActionEvent));
        }

        public static object Action(string type, object settings = null)
        {
            return new Dictionary<string, object> { ["Type"] = "SelteRo.Common.Actions." + type, ["Settings"] = settings ?? new { } };
        }
    }
}
