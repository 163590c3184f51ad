using PlantAnApp.Lib.Helpers.Types;
using System.Collections.Generic;

namespace SelteRo.Common.Actions.Context
{
    /// <summary>
    /// Inject fields from the propery grid into the context dataset.
    /// </summary>
    public class InjectData : IActionImpl
    {
        /// <summary>
        /// Dictionary for the data to be injected.
        /// </summary>
        [ActionParameter]
        public IDictionary<string, string> Data { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
            //No initialization is needed
        }

        public IActionResult Execute(ActionContext context)
        {
            foreach (var kvp in this.Data)
            {
                // Don't inject values with no key
                if (kvp.Key.Length == 0)
                    continue;

                // Add
                context[kvp.Key] = context.ApplyAllTokens(kvp.Value, null);
            }

            return null;
        }
    }
}
