/*
 * Builds a JSON object from a configured list of name, value and type entries and stores its
 * serialized text in a context token. Execute applies tokens to each entry, and FormatValue turns
 * each value into a plain string or a checked JToken according to its type. Entity types go
 * through FormatEntityObject and FormatEntityList, which read entity data from the context and
 * call each other recursively to nest related items and lists. A set of keys passed down those
 * calls rejects an expansion that would revisit an entity already on the current path.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Logging;

namespace SelteRo.Common.Actions.Parsing
{
    public class CreateJsonObject : IActionImpl
    {
        /// <summary>
        /// Each item is read as a dictionary with "Name", "Value" and "TypeValidation" keys; a
        /// missing key becomes an empty string.
        /// </summary>
        [ActionParameter]
        public ListOfItems Properties { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string OutputTokenName { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Without an output token there is nowhere to store the result, so no entry is
            // evaluated.
            if (string.IsNullOrWhiteSpace(OutputTokenName))
            {
                return null;
            }
            var jsonProperties = new Dictionary<string, object>();
            foreach (Dictionary<string, object> property in Properties)
            {
                var sd = new SettingsDictionary(property);
                var name = context.ApplyAllTokens(sd.GetValue("Name", ""));
                var value = context.ApplyAllTokens(sd.GetValue("Value", ""));
                var typeFilter = context.ApplyAllTokens(sd.GetValue("TypeValidation", ""));
                var formattedValue = FormatValue(context, name, value, typeFilter);
                // Dictionary.Add throws on a repeated name, so two entries that resolve to the
                // same name make the action fail.
                jsonProperties.Add(name, formattedValue);
            }

            // String values are written as JSON strings; JToken results, including JObject and
            // JArray, are written as nested JSON.
            context[OutputTokenName] = JsonConvert.SerializeObject(jsonProperties);
            return null;
        }
        /// <summary>
        /// Type names compare case-insensitively. Entity types and "string" return early. Every
        /// other type must first parse as JSON and then match the named kind, and a name outside
        /// the switch throws in its default case.
        /// </summary>
        private object FormatValue(ActionContext context, string key, string value, string typeValidation)
        {
            if (string.Equals("entitylist", typeValidation, StringComparison.OrdinalIgnoreCase))
            {
                return this.FormatEntityList(context, key, value);
            }

            if (string.Equals("entityobject", typeValidation, StringComparison.OrdinalIgnoreCase))
            {
                return this.FormatEntityObject(context, key, value);
            }

            if (string.Equals("string", typeValidation, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            if (string.Equals("bool", typeValidation, StringComparison.OrdinalIgnoreCase))
            {
                // JSON only accepts lowercase true and false, so lowercasing lets "True" or
                // "FALSE" pass the boolean check.
                value = value.ToLower();
            }

            JToken jToken;
            try
            {
                // "42" parses as Integer, "4.2" as Float, "{}" as Object and "[]" as Array. Bare
                // text such as abc is not JSON and throws, and the error is wrapped with the key
                // and value.
                jToken = JToken.Parse(value);
            }
            catch (Exception e)
            {
                throw new Exception("The value \"" + value + "\" of property \"" + key + "\" is not valid for a JSON property value.", e);
            }
            typeValidation = typeValidation.ToLowerInvariant();
            switch (typeValidation)
            {
                case "bool":
                    if (jToken.Type != JTokenType.Boolean)
                    {
                        throw new Exception("Failed to create JSON object at key=\"" + key + "\" and value=\"" + value + "\". Could not convert value to boolean.");
                    }
                    break;

                case "number":
                    // A number in quotes parses as a JSON string and is rejected.
                    if (jToken.Type != JTokenType.Integer && jToken.Type != JTokenType.Float)
                    {
                        throw new Exception("Failed to create JSON object at key=\"" + key + "\" and value=\"" + value + "\". Could not convert value to int or float.");
                    }

                    break;

                case "jsonobject":
                    if (jToken.Type != JTokenType.Object)
                    {
                        throw new Exception("Failed to create JSON object at key=\"" + key + "\" and value=\"" + value + "\". Could not convert value to a valid JSON object.");
                    }

                    break;

                case "jsonarray":
                    if (jToken.Type != JTokenType.Array)
                    {
                        throw new Exception("Failed to create JSON object at key=\"" + key + "\" and value=\"" + value + "\". Could not convert value to a valid JSON array.");
                    }

                    break;

                default:
                    throw new Exception("The provided Type Formatter is not supported: " + typeValidation);
            }

            return jToken;
        }

        /// <summary>
        /// Looks up one entity item by the fixed prefix plus the value and converts the first row
        /// of its collection into a JObject with one entry per property; an item with no rows
        /// yields an empty object. Collection and entity properties recurse, using the field value
        /// as the nested id. Other fields go through JToken.FromObject, and null fields become JSON
        /// null.
        /// </summary>
        private JObject FormatEntityObject(ActionContext context, string key, string value, HashSet<string> stack = null)
        {
            ContextCollection entityItemCollection;

            if(!context.Entities.TryGetValue("7ef9891a-c5b2-4d09-9e31-0075f42d49cb_" + value, out entityItemCollection))
            {
                throw new Exception("Failed to create JSON object at key=\"" + key + "\" and value=\"" + value + "\". Could not find the specified entity item.");
            }
            var jsonToken = new JObject();

            if(!entityItemCollection.Any())
            {
                return new JObject();
            }

            var row = entityItemCollection.First();

            foreach(var property in entityItemCollection.Properties)
            {
                // Created once and then passed into every nested call, so all levels share one set
                // of keys on the current path.
                stack = stack ?? new HashSet<string>();
                if(property.Type == typeof(ContextCollection))
                {
                    // A false result from Add means this key is already being expanded further up,
                    // so the recursion would not end. Removing the key afterwards still lets the
                    // same item appear in sibling properties.
                    if(!stack.Add(value))
                    {
                        throw new Exception("Expanding the entity item property " + key + " with value " + value + 
                            " would begin an infinite loop.");
                    }

                    jsonToken[property.Name] = row.Fields[property.Name].ValueObj == null ? null : this.FormatEntityList(context, property.Name, row.Fields[property.Name].ValueObj.ToString(), stack);
                    stack.Remove(value);
                }
                else if(property.Type == typeof(ContextEntity))
                {
                    if(!stack.Add("7ef9891a-c5b2-4d09-9e31-0075f42d49cb_" + value))
                    {
                        throw new Exception("Expanding the entity item property " + key + " with value " + value + " would begin an infinite loop.");
                    }
            
                    jsonToken[property.Name] = row.Fields[property.Name].ValueObj == null ? null : this.FormatEntityObject(context, property.Name, row.Fields[property.Name].ValueObj.ToString(), stack);
                    stack.Remove("7ef9891a-c5b2-4d09-9e31-0075f42d49cb_" + value);
                }
                else
                {
                    jsonToken[property.Name] =
                        row.Fields[property.Name].ValueObj != null
                            ? JToken.FromObject(row.Fields[property.Name].ValueObj)
                            : null;
                }
            }

            return jsonToken;
        }

        /// <summary>
        /// Looks up the list by the value as given, without a prefix, and converts every row the
        /// same way FormatEntityObject converts one. JArray enumerates the rows while it is built,
        /// so an error from any row surfaces here.
        /// </summary>
        private JArray FormatEntityList(ActionContext context, string key, string value, HashSet<string> stack = null)
        {
            ContextCollection entityList;
            if(!context.Entities.TryGetValue(value, out entityList))
            {
                throw new Exception("Failed to create JSON object at key=\"" + key + "\" and value=\"" + value + "\". Could not find the specified entity list.");
            }

            return new JArray(entityList.Select(row =>
            {
                var entityItem = new JObject();
                foreach(var property in entityList.Properties)
                {
                    var field = row.Fields[property.Name];

                    if(property.Type == typeof(ContextCollection))
                    {
                        // The lambda assigns the captured variable, so the set made for the first
                        // row is reused by later rows.
                        stack = stack ?? new HashSet<string>();
                        if(!stack.Add(value))
                        {
                            throw new Exception("Expanding the entity list property " + key + " with value " + value + 
                                " would begin an infinite loop.");
                        }
                        entityItem[property.Name] = field.ValueObj == null ? null : this.FormatEntityList(context, property.Name, field.ValueObj.ToString(), stack);
                        stack.Remove(value); 
                    }
                    else if(property.Type == typeof(ContextEntity))
                    {
                        entityItem[property.Name] = field.ValueObj == null ? null : this.FormatEntityObject(context, property.Name, field.ValueObj.ToString(), stack);
                    }
                    else
                    {
                        entityItem[property.Name] =
                            field.ValueObj != null
                                ? JToken.FromObject(field.ValueObj)
                                : null;
                    }
                }
                return entityItem;
            }));
        }
    }
}
