using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common
{
    /// <summary>
    /// Replaces tokens written [Name] or [Source:Property] in texts, and turns JSON and XML into
    /// tokens.
    /// </summary>
    public static class TokenUtil
    {
        /// <summary>
        /// Where the tokenized text is used; each place encodes the inserted values its own way.
        /// </summary>
        public enum eTokenContext
        {
            Default = 0,
            None,
            Text,
            Server,
            Formula,
            Query,
            Sql,
            Js,
            Escape,
            Url,
            UrlEncode,
            HTML,
            HTMLNoNewLine,
            EscapeXml,
            XmlEncode,
            EscapeJSON
        }

        private static readonly Regex TokenPattern = new Regex(@"\[([A-Za-z_$][^\[\]\r\n]*)\]", RegexOptions.Compiled);

        public static string Tokenize(string text, ActionContext context, eTokenContext tokenContext)
        {
            return Tokenize(text, new TokenParameters(context) { Context = tokenContext });
        }

        /// <summary>
        /// Tokens nothing knows are left as they are written.
        /// </summary>
        public static string Tokenize(string text, TokenParameters parameters)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return TokenPattern.Replace(text, match =>
            {
                var name = match.Groups[1].Value;
                var colon = name.IndexOf(':');
                var token = new TokenDefinition
                {
                    Name = name,
                    Source = colon < 0 ? name : name.Substring(0, colon),
                    Property = colon < 0 ? null : name.Substring(colon + 1),
                    Text = match.Value
                };

                return TryResolve(token, parameters, out var value) ? Encode(ToText(value), parameters.Context) : match.Value;
            });
        }

        public static string ApplyAllTokens(this ActionContext context, string text, TokenParameters parameters)
        {
            if (parameters == null)
            {
                return context.ApplyAllTokens(text);
            }

            parameters.ActionContext = parameters.ActionContext ?? context;
            return Tokenize(text, parameters);
        }

        /// <summary>
        /// Tokenizes the expression and evaluates it as a condition, such as
        /// "[Loop:CurrentLoopNumber] &lt; 3 &amp;&amp; '[Status]' == 'open'".
        /// </summary>
        public static bool EvaluateTokenExpression(string expression, TokenParameters parameters)
        {
            var tokenized = Tokenize(expression, parameters);
            using (var table = new DataTable())
            {
                return Convert.ToBoolean(table.Compute(ToDataExpression(tokenized), ""), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Stores the JSON under baseName and each value under baseName:path, with array items
        /// numbered from 0 and arrays also giving :Count.
        /// </summary>
        public static void GenerateJsonTokens(ActionContext context, string json, string baseName)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                AddJsonTokens(context, JToken.ReadFrom(reader), baseName);
            }
        }

        /// <summary>
        /// The element's children and attributes become tokens as in JSON; attributes are named
        /// @name and mixed text #text.
        /// </summary>
        public static void GenerateJsonTokens(ActionContext context, XmlElement element, string baseName)
        {
            GenerateJsonTokens(context, JsonConvert.SerializeXmlNode(element, Newtonsoft.Json.Formatting.None, true), baseName);
        }

        private static void AddJsonTokens(ActionContext context, JToken token, string name)
        {
            switch (token)
            {
                case JObject obj:
                    context[name] = obj.ToString(Newtonsoft.Json.Formatting.None);
                    foreach (var property in obj.Properties())
                    {
                        AddJsonTokens(context, property.Value, name + ":" + property.Name);
                    }
                    break;
                case JArray array:
                    context[name] = array.ToString(Newtonsoft.Json.Formatting.None);
                    context[name + ":Count"] = array.Count;
                    for (var i = 0; i < array.Count; i++)
                    {
                        AddJsonTokens(context, array[i], name + ":" + i);
                    }
                    break;
                case JValue value:
                    context[name] = value.Value;
                    break;
            }
        }

        private static bool TryResolve(TokenDefinition token, TokenParameters parameters, out object value)
        {
            foreach (var fn in parameters.FnTokenize ?? new List<Func<TokenDefinition, object>>())
            {
                value = fn(token);
                if (value != null)
                {
                    return true;
                }
            }

            var context = parameters.ActionContext;
            if (context != null && context.DataStore.TryGetValue(token.Name, out var field))
            {
                value = field;
                return true;
            }

            value = null;
            if (token.Property == null)
            {
                return false;
            }

            object source;
            switch (token.Source.ToLowerInvariant())
            {
                case "user":
                    source = parameters.User;
                    break;
                case "portal":
                    source = parameters.Portal;
                    break;
                case "page":
                case "tab":
                    source = parameters.Page;
                    break;
                case "module":
                    source = parameters.Module;
                    break;
                default:
                    return false;
            }

            var property = source?.GetType().GetProperty(token.Property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || property.GetIndexParameters().Length > 0)
            {
                return false;
            }

            value = property.GetValue(source) ?? "";
            return true;
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case ContextField field:
                    return field.ValueObj == null || field.ValueObj is ContextField ? field.ToString() : ToText(field.ValueObj);
                case bool flag:
                    return flag ? "true" : "false";
                case DateTime date:
                    return date.ToString("s", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string Encode(string value, eTokenContext tokenContext)
        {
            switch (tokenContext)
            {
                case eTokenContext.Query:
                case eTokenContext.Sql:
                    return value.Replace("'", "''");
                case eTokenContext.EscapeJSON:
                    var quoted = JsonConvert.ToString(value);
                    return quoted.Substring(1, quoted.Length - 2);
                case eTokenContext.Escape:
                    return Uri.EscapeDataString(value);
                case eTokenContext.UrlEncode:
                    return HttpUtility.UrlEncode(value);
                case eTokenContext.HTML:
                    return HttpUtility.HtmlEncode(value).Replace("\r\n", "\n").Replace("\n", "<br />");
                case eTokenContext.HTMLNoNewLine:
                    return HttpUtility.HtmlEncode(value);
                case eTokenContext.EscapeXml:
                case eTokenContext.XmlEncode:
                    return SecurityElement.Escape(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Writes C-style operators (==, !=, &amp;&amp;, ||, !) and double-quoted strings the way
        /// DataTable expressions read them; single-quoted text is kept as it is.
        /// </summary>
        private static string ToDataExpression(string expression)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < expression.Length; i++)
            {
                var c = expression[i];
                var next = i + 1 < expression.Length ? expression[i + 1] : '\0';
                if (c == '\'' || c == '"')
                {
                    var end = expression.IndexOf(c, i + 1);
                    end = end < 0 ? expression.Length : end;
                    sb.Append('\'').Append(expression.Substring(i + 1, end - i - 1).Replace("'", "''")).Append('\'');
                    i = end;
                }
                else if (c == '=' && next == '=')
                {
                    sb.Append('=');
                    i++;
                }
                else if (c == '!' && next == '=')
                {
                    sb.Append("<>");
                    i++;
                }
                else if (c == '&' && next == '&')
                {
                    sb.Append(" AND ");
                    i++;
                }
                else if (c == '|' && next == '|')
                {
                    sb.Append(" OR ");
                    i++;
                }
                else if (c == '!')
                {
                    sb.Append(" NOT ");
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }
    }
}
