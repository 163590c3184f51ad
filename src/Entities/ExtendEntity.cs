/*
 * Adds or overwrites fields on entities and records matching field definitions on their entity
 * list. Inside an iteration, when CurrentEntity is set, only the current entity changes. Otherwise
 * every entity of the EntityName list is updated, and a missing list makes the action do nothing.
 * UpdateEntityProperties registers definitions and UpdateEntity writes values. Both walk plain,
 * object and list properties in that order, using token-expanded names and values.
 */
using PlantAnApp.Lib.Helpers.Types;
using System;
using System.Linq;

namespace SelteRo.Common.Actions.Entities
{
	public class ExtendEntity : IActionImpl
	{
		[ActionParameter(ApplyTokens = true)]
		public string EntityName { get; set; }

		[ActionParameter(ApplyTokens = false)]
		public System.Collections.Generic.IDictionary<string, string> EntityProps { get; set; }

		[ActionParameter(ApplyTokens = false)]
		public System.Collections.Generic.IDictionary<string, string> EntityListProperties { get; set; }

		[ActionParameter(ApplyTokens = false)]
		public System.Collections.Generic.IDictionary<string, string> EntityObjProperties { get; set; }

		public void Init(StringsDictionary settings, SettingsDictionary parameters) { }

		public IActionResult Execute(ActionContext context)
		{
			// This branch skips the EntityName check; UpdateEntityProperties then falls back to
			// CurrentEntityListName when EntityName is not a known list.
			if (context.CurrentEntity != null)
			{
				UpdateEntityProperties(context);
				UpdateEntity(context, context.CurrentEntity);

				return null;
			}

			if (!context.Entities.ContainsKey(EntityName))
			{
				return null;
			}

			UpdateEntityProperties(context);
			foreach (var entity in context.Entities[EntityName])
			{
				UpdateEntity(context, entity);
			}

			return null;
		}

		private void UpdateEntity(ActionContext context, ContextEntity entity)
		{
			// Plain properties get a null Type, object properties get ContextEntity and list
			// properties get ContextCollection, yet every value is stored as a tokenized string.
			// When one name appears in several dictionaries the later loop wins, so a list
			// property beats an object property, which beats a plain one.
			foreach (var prop in EntityProps)
			{
				var propertyName = context.ApplyAllTokens(prop.Key);
				var propertyValue = context.ApplyAllTokens(prop.Value);

				UpdateOrCreateEntityField(entity, propertyName, propertyValue, null);
			}

			foreach (var prop in EntityObjProperties)
			{
				var propertyName = context.ApplyAllTokens(prop.Key);
				var propertyValue = context.ApplyAllTokens(prop.Value);

				UpdateOrCreateEntityField(entity, propertyName, propertyValue, typeof(ContextEntity));
			}

			foreach (var prop in EntityListProperties)
			{
				var propertyName = context.ApplyAllTokens(prop.Key);
				var propertyValue = context.ApplyAllTokens(prop.Value);
				UpdateOrCreateEntityField(entity, propertyName, propertyValue, typeof(ContextCollection));
			}
		}

		private void UpdateEntityProperties(ActionContext context)
		{
			// Falls back to the list being iterated when EntityName is not found; returns early
			// when there is no such list or it is also missing.
			if (!context.Entities.TryGetValue(this.EntityName, out var entityList))
			{
				// Maybe we are updating the current entity
				if (context.CurrentEntityListName == null ||
					!context.Entities.TryGetValue(context.CurrentEntityListName, out entityList))
				{
					return;
				}
			}

			foreach (var prop in EntityProps)
			{
				var propertyName = context.ApplyAllTokens(prop.Key);

				// The same-named definition is dropped before adding, so rerunning with the same
				// names replaces definitions instead of piling them up.
				RemoveDuplicates(entityList, propertyName);
				entityList.Properties.Add(
					new ContextFieldDef
					{
						Name = propertyName
					});
			}

			foreach (var prop in EntityObjProperties)
			{
				var propertyName = context.ApplyAllTokens(prop.Key);
				RemoveDuplicates(entityList, propertyName);
				entityList.Properties.Add(
					new ContextFieldDef
					{
						Name = propertyName,
						Type = typeof(ContextEntity)
					});
			}

			foreach (var prop in EntityListProperties)
			{
				var propertyName = context.ApplyAllTokens(prop.Key);
				RemoveDuplicates(entityList, propertyName);
				entityList.Properties.Add(
					new ContextFieldDef
					{
						Name = propertyName,
						Type = typeof(ContextCollection)
					});
			}
		}

		private void RemoveDuplicates(ContextCollection entityList, string property)
		{
			// Only the first definition whose Name matches exactly, case included, is removed.
			var normalProp = entityList.Properties.FirstOrDefault(y => y.Name == property);
			if (normalProp == null)
			{
				return;
			}

			entityList.Properties.Remove(normalProp);
		}

		private void UpdateOrCreateEntityField(ContextEntity entity, string fieldName, string fieldValue, Type fieldType)
		{
			// An existing field keeps its Id and Name and only gets a new value and type;
			// otherwise a field is created with Id and Name both set to fieldName.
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
