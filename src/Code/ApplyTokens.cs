/*
 * Stores each configured key/value pair in the action context, in list order. Each value first
 * goes through the context's token replacement RecursionCount times. The key also goes through it
 * once when TokenizeTokenNames is set. Execute always returns null.
 */
using System.Collections.Generic;
using DotNetNuke.Common;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.Code
{
    public class ApplyTokens: IActionImpl
    {

        [ActionParameter(Scope = eActionParameterScope.Compose, ApplyTokens = true)]
        public IList<KeyValuePair<string, string>> Tokens { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Compose, ApplyTokens = true)]
        public bool TokenizeTokenNames { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Compose, ApplyTokens = true)]
        public int RecursionCount { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {

        }

        public IActionResult Execute(ActionContext context)
        {
            // A key that appears twice is assigned twice, so its last pair is the one written
            // last.
            foreach (var item in Tokens)
            {
                //Perform X number of rescussions!
                var value = TokenizeWithRecursion(context, item.Value);

                //In some cases, names should also be tokenized before variable setting
                var tokenName = item.Key;

                if (TokenizeTokenNames)
                    tokenName = context.ApplyAllTokens(tokenName.ToStringOrDefault());

                context[tokenName] = value;
            }

            return null;
        }

        private string TokenizeWithRecursion(ActionContext context, string value)
        {
            // With RecursionCount 2, the value goes through ApplyAllTokens twice, so a replacement
            // that itself contains a token gets a second pass. With a count of zero or less, the
            // value comes back untouched.
            for (int i = 0; i < RecursionCount; i++)
            {
                value = context.ApplyAllTokens(value.ToStringOrDefault());
            }

            return value;
        }
    }
}
