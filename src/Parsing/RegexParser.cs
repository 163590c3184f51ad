/*
 * Runs each configured regular expression against one input string and stores the result in a
 * token named by that entry's key.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Logging;



namespace SelteRo.Common.Actions.Parsing
{
    public class RegexParser : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string Input { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public IList<KeyValuePair<string, string>> Data { get; set; }


        [ActionParameter(ApplyTokens = true)]
        public bool CompileRegex { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            foreach (var keyValuePair in this.Data)
            {
                // Brackets are trimmed from both ends, so a key written as "[Price]" writes the
                // token Price.
                var keyName = keyValuePair.Key.Trim('[', ']');
                var pattern = keyValuePair.Value;

                // Matching is always case-insensitive; compiling the pattern is optional.
                var opts = RegexOptions.IgnoreCase;
                if (this.CompileRegex)
                {
                    opts = opts | RegexOptions.Compiled;
                }

                var match = Regex.Match(Input, pattern, opts);
                context.Log(eLogLevel.Trace, "Matching pattern '{0}' produced {1} groups", pattern, match.Groups.Count);
                // Groups.Count comes from the pattern's groups plus the whole match, not from
                // whether it matched. With no capture groups the whole match is stored; with
                // groups only the first one is. For example, "id=(\d+)" on "id=42" stores 42. A
                // failed match stores an empty string either way.
                if (match.Groups.Count == 1)
                {
                    context[keyName] = match.Value;
                }
                else if (match.Groups.Count > 1)
                {
                    context[keyName] = match.Groups[1].Value;
                }
                else
                {
                    context[keyName] = "";
                }
            }
            return null;
        }
    }
}
