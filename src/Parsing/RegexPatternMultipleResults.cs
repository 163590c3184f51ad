/*
 * Finds every match of a case-insensitive pattern in a token-resolved input. The captured strings
 * go to up to three context values: a separated list, a JSON array and an XML document. Each match
 * contributes its first capture group when the pattern has one, otherwise the whole match. Nothing
 * is written for an empty pattern, and each output is written only when its name is set.
 */
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelteRo.Common.Actions.Parsing
{
    public class RegexPatternMultipleResults : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string Input { get; set; }

        [ActionParameter]
        public string RegexPatternMultiple { get; set; }

        /// <summary>
        ///     Assign the value word by word to a new token name with CSV format
        /// </summary>
        [ActionParameter(IsOutputToken = true)]
        public string CSVTokenName { get; set; }

        /// <summary>
        ///     Assign the value word by word to a new token name with JSON format
        /// </summary>
        [ActionParameter(IsOutputToken = true)]
        public string JSONTokenName { get; set; }

        /// <summary>
        ///     Assign the value word by word to a new token name with XML format
        /// </summary>
        [ActionParameter(IsOutputToken = true)]
        public string XMLTokenName { get; set; }

        /// <summary>
        ///     Separator between words
        /// </summary>
        [ActionParameter]
        public string FieldSeparator { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool CompileRegex { get; set; }

        public List<Dictionary<string, object>> Data { get; set; }

        #region Action methods

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            Data = new List<Dictionary<string, object>>();
            // Items that are not string-to-object dictionaries are added as null entries.
            foreach (var item in actionSettings.GetValue("Data", new ArrayList()))
            {
                Data.Add(item as Dictionary<string, object>);
            }
        }

        public IActionResult Execute(ActionContext context)
        {
            // Matching always ignores case; Compiled trades a higher first-use cost for faster
            // matching.
            RegexOptions options = RegexOptions.IgnoreCase;
            if (CompileRegex)
            {
                options = options | RegexOptions.Compiled;
            }

            if (!RegexPatternMultiple.IsNullOrEmpty())
            {
                // The pattern is used as written, without tokens, and results keep match order. A
                // null Input makes Regex.Matches throw.
                string[] result = Regex.Matches(Input, RegexPatternMultiple, options).Cast<Match>().Select(x => GetValue(x)).ToArray();
                if (!CSVTokenName.IsNullOrEmpty())
                {
                    string separator;
                    // Unknown or empty separators fall back to a comma. Values are not quoted, so
                    // a comma inside a value cannot be told apart from the separator.
                    switch (FieldSeparator)
                    {
                        case "comma":
                            separator = ","; break;
                        case "semicolon":
                            separator = ";"; break;
                        case "tab":
                            separator = "\t"; break;
                        default:
                            separator = ","; break;
                    }
                    // For example, matches "a" and "b" with "tab" give "a", a tab, then "b".
                    context[CSVTokenName] = string.Join(separator, result);
                }

                if (!JSONTokenName.IsNullOrEmpty())
                {
                    context[JSONTokenName] = JsonUtil.Serialize(result);
                }

                if (!XMLTokenName.IsNullOrEmpty())
                {
                    string elementName = XMLTokenName;
                    // The token name "Words" with matches "a" and "b" gives
                    // <WordsRoot><Words>a</Words><Words>b</Words></WordsRoot>. A name that is not
                    // a valid XML name, such as one with a space, makes XElement throw.
                    context[elementName] = new System.Xml.Linq.XElement(elementName + "Root", result.Select(i => new System.Xml.Linq.XElement(elementName, i))).ToString();
                }
            }

            return null;
        }

        private string GetValue(Match match)
        {
            // Group 0 is the whole match, so a count of 1 means the pattern has no capture groups.
            // With more groups only group 1 is used: (\w+)@(\w+) on "a@b" gives "a", and a group
            // that did not take part gives an empty string.
            if (match.Groups.Count == 1)
            {
                return match.Value;
            }
            else if (match.Groups.Count > 1)
            {
                return match.Groups[1].Value;
            }
            return "";
        }
        #endregion
    }
}
