// Part of the stand-in for the application framework (PlantAnApp): turns saved setting values
// into the types the action properties declare.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlantAnApp.Actions.Models;
using PlantAnApp.Connectors.Models;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Ioc;

namespace PlantAnApp.Lib.Helpers.Types
{
    public static class ValueConverter
    {
        /// <summary>
        /// Turns JSON text, as a workflow file holds it, into settings values: objects become
        /// SettingsDictionary, arrays List&lt;object&gt;, and dates stay text.
        /// </summary>
        public static object FromJson(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    var dict = new SettingsDictionary();
                    foreach (var prop in obj.Properties())
                    {
                        dict[prop.Name] = FromJson(prop.Value);
                    }
                    return dict;
                case JArray arr:
                    return arr.Select(FromJson).ToList();
                case JValue val:
                    return val.Value;
                default:
                    return null;
            }
        }

        public static object FromJson(string json)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return FromJson(JToken.ReadFrom(reader));
            }
        }

        public static object Convert(object value, Type type)
        {
            if (type == typeof(object) || (value != null && type.IsInstanceOfType(value)))
            {
                return value;
            }

            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null || (underlying != null && value is string empty && empty.Length == 0))
            {
                return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            }

            type = underlying ?? type;

            if (type == typeof(string))
            {
                return value is string || !(value is IEnumerable) ? System.Convert.ToString(value, CultureInfo.InvariantCulture) : JsonConvert.SerializeObject(value);
            }

            if (type.IsEnum)
            {
                var text = value.ToString();
                return int.TryParse(text, out var number) ? Enum.ToObject(type, number) : Enum.Parse(type, text, true);
            }

            if (type == typeof(bool))
            {
                var text = value.ToString().Trim();
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("on", StringComparison.OrdinalIgnoreCase);
            }

            if (type == typeof(DateTime))
            {
                return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }

            if (type == typeof(Guid))
            {
                return Guid.Parse(value.ToString());
            }

            if (type == typeof(ActionEvent))
            {
                return new ActionEvent(ToActions(value));
            }

            if (type == typeof(IList<IActionInfoBase>))
            {
                return ToActions(value);
            }

            if (type.IsAssignableFrom(typeof(Dictionary<string, string>)))
            {
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in ToPairs(value))
                {
                    result[pair.Key] = pair.Value;
                }
                return result;
            }

            if (type.IsAssignableFrom(typeof(List<KeyValuePair<string, string>>)))
            {
                return ToPairs(value).ToList();
            }

            if (type == typeof(ActionCredentials))
            {
                // The id of an entry of the credential store, or the entry's values, such as
                // {"ConnectionString": "..."}.
                if (Guid.TryParse(value.ToString(), out var entryId))
                {
                    RootContainer.ServiceResolver().Resolve<IConnectorStoreService>().TryGetConnector(entryId, true, out var entry);
                    return new ActionCredentials { Entry = entry };
                }

                return new ActionCredentials { Entry = new ConnectorInfo { Data = (IDictionary<string, string>)Convert(value, typeof(IDictionary<string, string>)) } };
            }

            if (type == typeof(ListOfItems))
            {
                return new ListOfItems(ToList(value).Select(row => row as Dictionary<string, object> ?? new SettingsDictionary((IDictionary<string, object>)row)));
            }

            if (type == typeof(ArrayList))
            {
                return new ArrayList(ToList(value).ToArray());
            }

            if (type.IsAssignableFrom(typeof(List<object>)))
            {
                return ToList(value).ToList();
            }

            if (value is string json && json.Length > 0 && (json[0] == '{' || json[0] == '['))
            {
                return Convert(FromJson(json), type);
            }

            if (value is IConvertible)
            {
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }

            return JToken.FromObject(value).ToObject(type);
        }

        private static IEnumerable<object> ToList(object value)
        {
            if (value is string json)
            {
                value = string.IsNullOrWhiteSpace(json) ? new List<object>() : FromJson(json);
            }

            return ((IEnumerable)value).Cast<object>();
        }

        /// <summary>
        /// Key/value grids are saved either as an object or as rows with Key and Value columns.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ToPairs(object value)
        {
            if (value is string json)
            {
                value = string.IsNullOrWhiteSpace(json) ? new SettingsDictionary() : FromJson(json);
            }

            if (value is IDictionary<string, object> dict)
            {
                return dict.Select(kvp => new KeyValuePair<string, string>(kvp.Key, (string)Convert(kvp.Value, typeof(string))));
            }

            if (value is IDictionary<string, string> strings)
            {
                return strings;
            }

            return ToList(value)
                .Select(row => new SettingsDictionary((IDictionary<string, object>)row))
                .Select(row => new KeyValuePair<string, string>(row.GetValue("Key", ""), row.GetValue("Value", "")));
        }

        private static IList<IActionInfoBase> ToActions(object value)
        {
            if (value is IEnumerable<IActionInfoBase> actions)
            {
                return actions.ToList();
            }

            return ToList(value).Select(item => (IActionInfoBase)ActionInfo.FromSettings(new SettingsDictionary((IDictionary<string, object>)item))).ToList();
        }
    }
}
