/*
 * Sets fields on the first entity of a list whose name is a fixed prefix joined to EntityItemName.
 * Each EntityProps item is a dictionary read for PropertyName, PropertyValue and PropertyType. The
 * type string selects a null, ContextEntity or ContextCollection field type. Execute first
 * replaces the list's field definitions and then writes the values to the entity. A missing or
 * empty list makes the action a no-op.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Entities
{
	public class ExtendEntityItem : IActionImpl
	{
		[ActionParameter(ApplyTokens = true)]
		public string EntityItemName { get; set; }

		[ActionParameter(ApplyTokens = false)]
		public ListOfItems EntityProps { get; set; }

		public void Init(StringsDictionary settings, SettingsDictionary parameters) { }


		public IActionResult Execute(ActionContext context)
		{
			// The list name is the fixed prefix, an underscore, then the tokenized EntityItemName.
			var entityName = $"7ef9891a-c5b2-4d09-9e31-0075f42d49cb_{EntityItemName}";
			if (!context.Entities.TryGetValue(entityName, out var entityList))
			{
				return null;
			}

			if (!entityList.Any())
			{
				return null;
			}

			UpdateEntityProperties(context, entityList);

			// Only the first entity is updated, and any others in the list keep their fields.
			var entity = entityList.First();
			UpdateEntity(context, entity);

			return null;
		}

		private void UpdateEntity(ActionContext context, ContextEntity entity)
		{
			foreach (Dictionary<string, object> item in EntityProps)
			{
				var prop = new SettingsDictionary(item);
				var propertyName = context.ApplyAllTokens(prop.GetValue("PropertyName", ""));
				var propertyValue = context.ApplyAllTokens(prop.GetValue("PropertyValue", ""));
				// Enum.TryParse here is case-sensitive, and a type string that does not parse
				// leaves propType at default(ePropType) instead of failing.
				Enum.TryParse(context.ApplyAllTokens(prop.GetValue("PropertyType", "")), out ePropType propType);
				Type type = null;
				switch (propType)
				{
					case ePropType.ListProperty:
						type = typeof(ContextCollection);
						break;
					case ePropType.ObjectProperty:
						type = typeof(ContextEntity);
						break;
					case ePropType.Property:
					default:
						break;
				}
				UpdateOrCreateEntityField(entity, propertyName, propertyValue, type);
			}
		}

		private void UpdateEntityProperties(ActionContext context, ContextCollection entityList)
		{
			foreach (Dictionary<string, object> item in EntityProps)
			{
				var prop = new SettingsDictionary(item);
				var propertyName = context.ApplyAllTokens(prop.GetValue("PropertyName",""));
				Enum.TryParse(context.ApplyAllTokens(prop.GetValue("PropertyType", "")), out ePropType propType);
				Type type = null;
				switch (propType)
				{
					case ePropType.ListProperty:
						type = typeof(ContextCollection);
						break;
					case ePropType.ObjectProperty:
						type = typeof(ContextEntity);
						break;
					case ePropType.Property:
					default:
						break;
				}
				// The same-named definition is removed first, so each run replaces the definition
				// rather than adding a second one with that name.
				RemoveDuplicates(entityList, propertyName);
				entityList.Properties.Add(
					new ContextFieldDef
					{
						Name = propertyName,
						Type = type
					});
			}
		}

		private void RemoveDuplicates(ContextCollection entityList, string property)
		{
			var normalProp = entityList.Properties.FirstOrDefault(y => y.Name == property);
			if (normalProp == null)
			{
				return;
			}

			entityList.Properties.Remove(normalProp);
		}

		private void UpdateOrCreateEntityField(ContextEntity entity, string fieldName, string fieldValue, Type fieldType)
		{
			// An existing field keeps its Id and Name and gets the new value and type; a missing
			// one is created with Id and Name both set to fieldName.
			if (entity.Fields.TryGetValue(fieldName, out var fieldInstance))
			{
				fieldInstance.ValueObj = fieldValue;
				fieldInstance.Type = fieldType;
				return;
			}

			entity.Fields[fieldName] = new ContextField
			{
				Id = fieldName,
				Name = fieldName,
				ValueObj = fieldValue,
				Type = fieldType
			};
		}
	}
}
