/*
 * Turns a JSON text setting into an entity list in the action context. A lone object is wrapped
 * into a one-element array, each top-level element becomes one entity, and nested values are
 * flattened into fields keyed by dotted paths. Init must run before Execute because it builds the
 * table of primitive converters that ParseJsonItem consults. ParseJsonModel walks the root array,
 * and ParseJsonItem recurses through ParseJsonObject and ParseJsonArray, adding primitives as
 * fields and each object's or array's JSON text as a special field. Property definitions and the
 * ":Count" data store entry are then filled from the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;
using PlantAnApp.Lib.Helpers.Types;
using System.Runtime.Caching;
using System.Data.Common;
using DotNetNuke.Entities.Modules;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.Entities
{
    public class LoadFromJson : IActionImpl
    {
        /// <summary>
        /// Tokens are applied with the Url token context before Execute reads this text.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = true, TokenContext = Common.TokenUtil.eTokenContext.Url)]
        public string JsonModel { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = true)]
		public string EntityName { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = false)]
        public IList<IActionInfoBase> OnError { get; set; }

        /// <summary>
        /// The Date converter reads this property when it runs, not when Init builds it, so the
        /// value at parse time decides the format.
        /// </summary>
        [ActionParameter()]
        public bool EnforceISODateTime { get; set; }
        // If this is set, the DateTime values will be formatted as: yyyy-MM-ddTHH:mm:ss.fffffffK  instead of namerica type
        // Example namerica: 1/31/2019 11:20:48 AM 
        //        ISO format: 2019-01-31T11:20:48.0000000-08:00



        private Dictionary<JTokenType, Func<JToken, string>> parsePrimitives;

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {

            // Converters keyed by token type; a token type with no entry here, such as Bytes or
            // TimeSpan, is skipped by ParseJsonItem and adds no field.
            parsePrimitives = new Dictionary<JTokenType, Func<JToken, string>>();
            parsePrimitives.Add(JTokenType.Boolean, (JToken model) => model.Value<bool>().ToString());
            // Without ISO mode, DateTime.ToString() uses the current culture's format, so the text
            // depends on the server's culture settings.
            parsePrimitives.Add(JTokenType.Date, (JToken model) => EnforceISODateTime ? model.Value<DateTime>().ToString("o") : model.Value<DateTime>().ToString());
            parsePrimitives.Add(JTokenType.Float, (JToken model) => model.Value<double>().ToString());
            parsePrimitives.Add(JTokenType.Guid, (JToken model) => model.Value<Guid>().ToString());
            // Integers go through long and floats through double, then default ToString, so floats
            // are also formatted by the current culture.
            parsePrimitives.Add(JTokenType.Integer, (JToken model) => model.Value<long>().ToString());
            parsePrimitives.Add(JTokenType.String, (JToken model) => model.Value<string>());
            parsePrimitives.Add(JTokenType.Uri, (JToken model) => model.Value<Uri>().ToString());

            // These two are usually ignored by the LINQ to JSON parser
            parsePrimitives.Add(JTokenType.Null, (JToken model) => null);
            // Null and Undefined still produce a field, with a null ValueObj, so the key exists
            // even when the value is empty.
            parsePrimitives.Add(JTokenType.Undefined, (JToken model) => null);
        }

		public IActionResult Execute(ActionContext context)
		{
            // Trimming first lets a single object surrounded by whitespace still be recognised by
            // the brace checks.
            JsonModel = JsonModel.Trim();
            if (JsonModel.StartsWith("{") && JsonModel.EndsWith("}"))
            {
                // A lone object becomes a one-element array, so {"a":1} is parsed as [{"a":1}] and
                // yields one entity named "0".
                JsonModel = "[" + JsonModel + "]";
            }

            try
            {
                ContextList entityList = new ContextList();
                // The empty list and a zero count are registered before parsing, so if parsing
                // throws, OnError actions still see the entity name with no entities and a count
                // of 0.
                context.Entities[EntityName] = entityList;
                context.DataStore[EntityName + ":Count"] = new ContextField() { Name = EntityName + ":Count", ValueObj = 0 };

                // Text that is not an array after wrapping, such as a bare number or string, makes
                // JArray.Parse throw and goes to the catch block.
                JArray model = JArray.Parse(JsonModel);

                ParseJsonModel(model, entityList);

                // Copy properties from one existing entity into the format expected by other actions.
                if (entityList.Entities.Any())
                {
                    // Property definitions come only from the first entity's fields. Keys that
                    // appear only in later entities are not listed. Nested paths such as "a.b" are
                    // listed, but object and array texts are not, because those live in
                    // SpecialFields.
                    foreach (var field in entityList.Entities[0].Fields)
                    {
                        entityList.Properties.Add(new ContextFieldDef() { Name = field.Key });
                    }
                }

                // Update the count.
                context.DataStore[EntityName + ":Count"].ValueObj = entityList.Entities.Count;
            }
            catch (Exception ex)
            {
                // Run actions for error handling.
                if (OnError != null && OnError.Count > 0)
                {
                    // Handlers run in order; the first one returning a non-null result ends
                    // Execute with that result, and the remaining handlers, the log entry and the
                    // rethrow are skipped.
                    foreach (var action in OnError)
                    {
                        var result = action.Execute(context);
                        if (result != null)
                            return result;
                    }
                }

                context.Log(PlantAnApp.Logging.eLogLevel.E, "Failed parsing JsonModel: " + JsonModel + ". " + ex.FlattenException());
                // Debug mode or a user in the "Administrators" role gets the original exception.
                // Others get a plain message, while the full JSON and flattened exception always
                // go to the log first.
                if (context.IsDebug || context?.User?.IsInRole("Administrators") == true)
                    throw;
                throw new Exception("An error occurred when loading the entity from JSON. Please contact the administrator or check logs for more info.");
            }

            return null;
		}

		private string ComputePath(string basePath, string key)
		{
			// Join followed by Trim('.') drops the dot left by an empty base: ("", "name") gives
			// "name", and ("items", "0") gives "items.0". Dots at either end of a key itself are
			// trimmed as well.
			return String.Join(".", basePath, key).Trim('.');
		}
		
		/// <summary>
		/// Each top-level element becomes an entity named by its position ("0", "1", ...). Field
		/// keys ignore case, so "Name" and "name" count as the same key. The returned count is not
		/// used by Execute, which reads Entities.Count instead.
		/// </summary>
		private int ParseJsonModel(JToken model, ContextList entityList)
		{

			// Start the parsing from “the root”.
			int index = 0;
			foreach (var node in model.Children())
			{
				// convert the pseudo-array to a number, index
				ContextEntity entity = new ContextEntity()
				{
					Name = index.ToString(),
					Fields = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase)
				};
				// An empty path at the root makes a top-level object's keys become plain field
				// names.
				ParseJsonItem(node, entity, "");
				entityList.Entities.Add(entity);

				index += 1;
			}

			return index;
		}

		private void ParseJsonArray(JArray model, ContextEntity entity, string basePath)
		{
			int pseudoIndex = 0;

			// Parse all the children of the array by index.
			foreach (var child in model.Children())
			{
				// Elements get numeric path segments: "tags": ["x","y"] yields fields "tags.0" and
				// "tags.1".
				string path = ComputePath(basePath, pseudoIndex.ToString());
				ParseJsonItem(child, entity, path);

				pseudoIndex += 1;
			}
		}

		private void ParseJsonObject(JToken model, ContextEntity entity, string basePath)
		{
			// Parse all the children of the object by key.
			foreach (var child in model.Children<JProperty>())
			{
				// Keys are appended to the path, so {"a":{"b":1}} yields the field "a.b" with
				// value "1".
				ParseJsonItem(child.Value, entity, ComputePath(basePath, child.Name));
			}
		}

		/// <summary>
		/// Parses a JSON item (of any type) into the given context entity, using the given path as the key.
		/// </summary>
		private void ParseJsonItem(JToken item, ContextEntity entity, string path)
		{
			switch (item.Type)
			{
				case JTokenType.Object:
					ParseJsonObject(item, entity, path);
                    // After its children are flattened, the object's full JSON text is also stored
                    // under its own path; for a top-level object that path is the empty string.
                    AddJsonString(item, entity, path);
                    break;
				case JTokenType.Array:
					ParseJsonArray(item as JArray, entity, path);
                    AddJsonString(item, entity, path);
                    break;
				default:
                    // for primitive values, parse them into the entity.
                    if (parsePrimitives.ContainsKey(item.Type))
                    {
                        // Dictionary.Add throws on an existing key. Because keys ignore case, JSON
                        // keys that differ only in case, or a literal key "a.b" next to a nested
                        // a:{b}, make the whole load fail.
                        entity.Fields.Add(path, new ContextField
                        {
                            Name = path,
                            ValueObj = parsePrimitives[item.Type](item)
                        });
                    }
					break;
			}
		}

        /// <summary>
        /// Add a string value for a SpecialField
        /// </summary>
        private void AddJsonString(JToken item, ContextEntity entity, string path)
        {
            // JToken.ToString() gives indented JSON text, so consumers get the whole subtree as
            // one string next to its flattened fields.
            entity.SpecialFields.Add(path, new ContextField
            {
                Name = path,
                ValueObj = item.ToString()
            });
        }
    }
}
