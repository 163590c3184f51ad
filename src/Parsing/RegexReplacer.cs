/*
 * Runs a list of case-insensitive regex replacements in row order. Each row of Data supplies its
 * own input, pattern and replacement, and the result is written to the context under the row's
 * token name.
 */
using PlantAnApp.Lib.Helpers.Types;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SelteRo.Common.Actions.Parsing
{
    public class RegexReplacer : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public ListOfItems Data { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool ApplyTokensOnPattern { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool CompileRegex { get; set; }

        #region Action methods

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            RegexOptions options = RegexOptions.IgnoreCase;
            if (CompileRegex)
            {
                options = options | RegexOptions.Compiled;
            }

            foreach (Dictionary<string, object> Item in Data)
            {
                SettingsDictionary Setting = new SettingsDictionary(Item);

                // Surrounding brackets are stripped, so "[Result]" and "Result" name the same
                // value.
                string TokenName = Setting.GetValue("TokenName", "").TrimStart('[').TrimEnd(']');
                string Input = context.ApplyAllTokens(Setting.GetValue("Input", ""));
                string PatternValue = Setting.GetValue("PatternValue", "");

                // When this is false the pattern is used as written, so bracketed regex classes
                // such as [a-z] are not resolved as tokens.
                if (ApplyTokensOnPattern)
                {
                    PatternValue = context.ApplyAllTokens(PatternValue);
                }

                // The replacement is not token-resolved; Regex.Replace still applies substitutions
                // such as $1.
                string ReplaceValue = Setting.GetValue("ReplaceValue", "");

                // A missing Input becomes an empty string, and a missing pattern matches at every
                // position of it.
                context[TokenName] = Regex.Replace(Input, PatternValue, ReplaceValue, options);
            }

            return null;
        }
        #endregion
    }
}
