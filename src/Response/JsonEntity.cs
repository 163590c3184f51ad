/*
 * Answers a request with one entity from the action context as a JSON object, which can optionally
 * be wrapped as JSONP. Execute picks the named entity set, narrows it by the Criteria pairs, takes
 * the first match and writes each field as a name/value pair; a missing set or no match yields the
 * literal null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.Response
{
    public class JsonEntity : IActionImpl
    {
        [ActionParameter(Scope = eActionParameterScope.Instance, ApplyTokens = true)]
        public string EntityName { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Instance, ApplyTokens = false)]
        public IDictionary<string, string> Headers { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Instance, ApplyTokens = false)]
        public IDictionary<string, string> Criteria { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Instance, ApplyTokens = false)]
        public bool AllowJsonp { get; set; }
        
        [ActionParameter(Scope = eActionParameterScope.Instance, ApplyTokens = true)]
        public string HttpCode { get; set; }

        #region IActionImpl Members

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Writes into the configured Headers dictionary itself, so both this default and the
            // JSONP override below land in it.
            if (!Headers.ContainsKey("Content-Type"))
            {
                Headers["Content-Type"] = "application/json";
            }

            if (!context.Entities.ContainsKey(EntityName))
            {
                return new RawOutput() {Content = "null", Headers = Headers};
            }

            var items = context.Entities[EntityName];
            foreach (var condition in Criteria)
            {
                // An item passes when the field is null or its text equals the token-expanded
                // criterion; the filters combine as AND and run lazily at FirstOrDefault, each
                // capturing its own pair.
                items = items.Where(x => x.Fields[condition.Key] == null || x.Fields[condition.Key].ToString().Equals(context.ApplyAllTokens(condition.Value)));
            }

            var entity = items.FirstOrDefault();
            if (entity == null)
            {
                return new RawOutput() {Content = "null", Headers = Headers};
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            foreach (var fieldInfo in entity.Fields.Values)
            {
                // Names and values are token-expanded and serialized separately, and the value
                // first passes through ToStringOrDefault with an empty default.
                sb.AppendFormat("{0}:{1},", JsonUtil.SerializeObject(context.ApplyAllTokens(fieldInfo.Name), false),
                    JsonUtil.SerializeObject(context.ApplyAllTokens(fieldInfo.ValueObj.ToStringOrDefault("")), false));
            }
            // Drops the trailing comma; with no fields the last character is the opening brace,
            // which gives {}.
            if (sb[sb.Length - 1] == ',')
                sb.Remove(sb.Length - 1, 1);
            sb.Append("}");

            if (AllowJsonp)
            {
                // An absent or invalid callback leaves plain JSON with the JSON Content-Type.
                string callbackName = HttpContext.Current.Request.QueryString["callback"];
                if (!string.IsNullOrEmpty(callbackName) && IsValidCallbackName(callbackName))
                {
                    sb.Insert(0, (callbackName + "("));
                    sb.Append(")");

                    Headers["Content-Type"] = "application/javascript";
                }
            }

            // HttpCode is applied only here; the two null responses above leave it unset.
            return new RawOutput() {Headers = Headers, Content = sb.ToString(), HttpCode = HttpCode};
        }

        private static bool IsValidCallbackName(string callbackName)
        {
            // Accepts dotted JavaScript identifiers such as cb or jQuery.fn_1, and rejects a-b,
            // 1cb or a..b.
            return Regex.IsMatch(callbackName, @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$");
        }

        #endregion
    }
}
