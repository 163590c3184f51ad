/*
 * Serializes a context entity list to a JSON array of objects and stores the text under the output
 * token. Each entity becomes a dictionary of field values: either all fields under their own
 * names, or only the fields named in MapProperties, renamed. AdditionalProperties are then added
 * to every object. The list, the mapping and the output token name must all resolve, or an
 * InternalException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Tokens.Services;
using SelteRo.Common2.IoC;

namespace SelteRo.Common.Actions.Entities
{
	public class ListToJson : IoCInjectable, IActionImpl
	{
		[IoCService]
		protected IJsonService JsonService { get; set; }
		[IoCService]
		protected ITokenService TokenService { get; set; }

		[ActionParameter(ApplyTokens = true)]
		public string ListName { get; set; }

		[ActionParameter]
		public bool IncludeAllFields { get; set; }

		[ActionParameter(ApplyTokens = false)]
		public IList<KeyValuePair<string, string>> MapProperties { get; set; }

		[ActionParameter(ApplyTokens = false)]
		public IList<KeyValuePair<string, string>> AdditionalProperties { get; set; }

		[ActionParameter]
		public bool Identation { get; set; }

		[ActionParameter(IsOutputToken = true)]
		public string OutputTokenName { get; set; }

		public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings) { }

		public IActionResult Execute(ActionContext context)
		{
			ListName = string.IsNullOrEmpty(ListName) ? context.DefaultEntity : ListName;
			if (string.IsNullOrEmpty(ListName))
			{
				throw new InternalException("ListName could not be determined.");
			}

			if (!context.Entities.ContainsKey(ListName))
			{
				throw new InternalException("No entity named " + ListName + " found in current context");
			}

			if (string.IsNullOrWhiteSpace(OutputTokenName))
			{
				throw new InternalException("No output token has been defined.");
			}

			var contextEntityList = context.Entities[ListName];

			Dictionary<string, string> mapPropertiesDict;
			try
			{
				// Keys match field names case-insensitively, so keys that differ only in case,
				// such as "Name" and "name", make ToDictionary throw, and this is reported as
				// duplicate keys.
				mapPropertiesDict = MapProperties.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
			}
			catch (ArgumentException)
			{
				throw new InternalException("MapProperties contains duplicate keys.");
			}


			// Select is lazy, so these dictionaries are built only while the serializer enumerates
			// jsonList.
			var jsonList = contextEntityList.Select(entry =>
			{
				// With IncludeAllFields the mapping is ignored and fields keep their own names;
				// otherwise, with the map {"first": "FirstName"}, a field "First" is output as
				// "FirstName" and unmapped fields are left out.
				var entryDict =
					IncludeAllFields ? entry.Fields.ToDictionary(field => field.Key, field => field.Value.ValueObj) :
					entry.Fields.Where(field => mapPropertiesDict.ContainsKey(field.Key))
						.ToDictionary(field => mapPropertiesDict[field.Key], field => field.Value.ValueObj);

				foreach (var additionalProperty in AdditionalProperties)
				{
					// Additional values are expanded through the token service rather than the
					// action context, and they overwrite any field output under the same name.
					entryDict[additionalProperty.Key] = this.TokenService.Tokenize(additionalProperty.Value);
				}

				return entryDict;
			});

			var jsonSerialization = new SerializationOptions
			{
				Indent = Identation
			};

			context[OutputTokenName] = JsonService.SerializeObject(jsonList, jsonSerialization);

			return null;
		}
	}
}
