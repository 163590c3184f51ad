// Part of the stand-in for the application framework's action engine (PlantAnApp): creates an
// action, checks its licence and fills its [ActionParameter] properties from the saved settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PlantAnApp.Exceptions;
using PlantAnApp.Licensing;
using SelteRo.Common;

namespace PlantAnApp.Lib.Helpers.Types
{
    public static class ActionParameterBinder
    {
        public static IActionImpl CreateAction(ActionInfo info)
        {
            var type = System.Type.GetType(info.Type)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(info.Type)).FirstOrDefault(t => t != null);
            if (type == null || !typeof(IActionImpl).IsAssignableFrom(type))
            {
                throw new InternalException("Unknown action type " + info.Type, "We encountered a problem. If this persists please contact the administrator.");
            }

            var action = (IActionImpl)Activator.CreateInstance(type, true);
            if (action is FeatureLock featureLock)
            {
                var feature = featureLock.GetFeature(info);
                if (!LicenseService.IsLicensed(feature))
                {
                    throw new InternalException($"The action {info.Type} needs the feature {feature?.Name}, which is not licensed.", "This feature is not licensed.");
                }
            }

            return action;
        }

        public static void Bind(IActionImpl action, ActionInfo info, ActionContext context)
        {
            var properties = action.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var property in properties)
            {
                var attribute = property.GetCustomAttribute<ActionParameterAttribute>(true);
                if (attribute == null || property.SetMethod == null)
                {
                    continue;
                }

                if (property.PropertyType == typeof(IActionInfoBase))
                {
                    property.SetValue(action, info);
                    continue;
                }

                if (!info.Settings.TryGetValue(attribute.Name ?? property.Name, out var value) || value == null)
                {
                    // Action lists and key/value grids left out are handed on empty, as the
                    // designer saves them.
                    var type = property.PropertyType;
                    if (type == typeof(ActionEvent) || type == typeof(IList<IActionInfoBase>) || type == typeof(IDictionary<string, string>) || type == typeof(ListOfItems))
                    {
                        property.SetValue(action, ValueConverter.Convert("", type));
                    }

                    continue;
                }

                if (attribute.ApplyTokens)
                {
                    value = ApplyTokens(value, property.PropertyType, context, attribute.TokenContext);
                }

                property.SetValue(action, ValueConverter.Convert(value, property.PropertyType));
            }
        }

        /// <summary>
        /// Text is tokenized; of key/value grids only the values are. Lists of rows and action
        /// lists are left for the action to tokenize.
        /// </summary>
        private static object ApplyTokens(object value, Type type, ActionContext context, TokenUtil.eTokenContext tokenContext)
        {
            if (value is string text)
            {
                return TokenUtil.Tokenize(text, context, tokenContext);
            }

            var isGrid = type.IsAssignableFrom(typeof(Dictionary<string, string>)) || type.IsAssignableFrom(typeof(List<KeyValuePair<string, string>>));
            if (value is IDictionary<string, object> dict && isGrid)
            {
                return dict.ToDictionary(kvp => kvp.Key, kvp => (object)TokenUtil.Tokenize((string)ValueConverter.Convert(kvp.Value, typeof(string)), context, tokenContext));
            }

            if (value is IList<object> rows && isGrid)
            {
                return rows.Select(row => new SettingsDictionary((IDictionary<string, object>)row))
                    .Select(row => (object)new SettingsDictionary
                    {
                        ["Key"] = row.GetValue("Key", ""),
                        ["Value"] = TokenUtil.Tokenize(row.GetValue("Value", ""), context, tokenContext)
                    })
                    .ToList();
            }

            return value;
        }
    }
}
