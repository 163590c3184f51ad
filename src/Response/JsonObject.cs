/*
 * Writes a flat JSON object of fields as a raw HTTP response, optionally wrapped as a JSONP call.
 * Tokens are applied to every key and value, each is serialized on its own, and the text is
 * returned with the configured headers and status code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using SelteRo.Common;
using SelteRo.Common.Actions;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;


namespace SelteRo.Common.Actions.Response
{
    public class JsonObject: IActionImpl
    {
        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = false)]
        public IDictionary<string, string> Fields { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = false)]
        public IDictionary<string,string> Headers { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = false)]
        public bool AllowJsonp { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = true)]
        public string HttpCode { get; set; }

        /// <summary>
        /// Accepts only dotted JavaScript identifiers such as cb or jQuery1.handler, so a callback
        /// containing any other character is never written into the output.
        /// </summary>
        private static readonly Regex CallbackNamePattern = new Regex(
            @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$",
            RegexOptions.CultureInvariant);

        public void Init(PlantAnApp.Lib.Helpers.Types.StringsDictionary settings, PlantAnApp.Lib.Helpers.Types.SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Headers must be set. A Content-Type that is already given is kept, and the default
            // is added to the same dictionary the action was configured with.
            if (!Headers.ContainsKey("Content-Type"))
            {
                Headers["Content-Type"] = "application/json";
            }

            var sb = new StringBuilder();

            sb.Append("{");
            foreach (var pair in Fields)
            {
                sb.AppendFormat("{0}:{1},",
                    JsonUtil.SerializeObject(context.ApplyAllTokens(pair.Key), false),
                    JsonUtil.SerializeObject(context.ApplyAllTokens(pair.Value), false));
            }
            // Removes the comma after the last field. With no fields the last character is "{", so
            // the result is {}.
            if (sb[sb.Length - 1] == ',')
            {
                sb.Remove(sb.Length - 1, 1);
            }

            sb.Append("}");

            if (AllowJsonp)
            {
                var callback = HttpContext.Current.Request.QueryString["callback"];
                // An absent or invalid callback leaves the response as plain JSON and raises no
                // error. A valid one turns {...} into cb({...}) and switches the content type to
                // JavaScript, replacing any configured one.
                if (!string.IsNullOrEmpty(callback) && CallbackNamePattern.IsMatch(callback))
                {
                    sb.Insert(0, callback + "(");
                    sb.Append(")");

                    Headers["Content-Type"] = "application/javascript";
                }
            }

            return new RawOutput()
                       {
                           Headers = Headers,
                           Content = sb.ToString(),
                           HttpCode = HttpCode
                       };
        }
    }
}
