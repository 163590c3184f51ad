/*
 * Builds an entity list whose fields are renamed according to a mapping list, in which each row
 * names a source field and the target field it becomes. RemapEntityList checks that both lists
 * exist and creates RemappedContextList. It stores that list under the result name, or in place of
 * the source list when both names are equal. RemappedContextList copies the mapping rows and fixes
 * its property definitions when it is constructed, but rebuilds every entity on each enumeration.
 * During enumeration it writes each source entity's fields into the action context as tokens, so
 * AdditionalProperties templates can refer to them.
 */
using SelteRo.Common.Actions.Entities.Models;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Actions.Entities
{
    public class RemapEntityList : IActionImpl
    {
        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string SourceEntityName { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string MappingEntityName { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string MappingEntitySourcePropertyName { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string MappingEntityTargetPropertyName { get; set; }

        /// <summary>
        /// Keys are field names added to every result entity; values are token templates evaluated
        /// once per source entity.
        /// </summary>
        [ActionParameter(ApplyTokens = false)]
        public IDictionary<string, string> AdditionalProperties { get; set; }

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string ResultEntityName { get; set; }



        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
            // nothing to do
        }

        public IActionResult Execute(ActionContext context)
        {
            // check the entities exist
            if (!context.Entities.ContainsKey(SourceEntityName))
            {
                throw new Exception($"No entity named {SourceEntityName} exists.");
            }
            if (!context.Entities.ContainsKey(MappingEntityName))
            {
                throw new Exception($"No entity named {MappingEntityName} exists.");
            }

            // check the entities get changed into new entities but also override the originals.
            var overrideSource = ResultEntityName == SourceEntityName;
            // When the result would overwrite the source, a generated name (the result name plus a
            // new GUID) is used for the placeholder list and the count entry; the remapped list
            // itself is stored back under the source name.
            if (overrideSource)
            {
                ResultEntityName = ResultEntityName + Guid.NewGuid();
            }

            // initialize the result entity
            if (!context.Entities.ContainsKey(ResultEntityName))
            {
                // A placeholder only; it is replaced by the remapped list a few steps below.
                context.Entities[ResultEntityName] = new ContextList();
            }

            context.DataStore[ResultEntityName + ":Count"] = new ContextField() { Name = ResultEntityName + ":Count", ValueObj = 0 };

            // No entities are computed here. The list keeps a reference to the current source list
            // object, so storing it under the source name does not make it read from itself.
            var remappedEntities = new RemappedContextList(
                context,
                context.Entities[SourceEntityName],
                context.Entities[MappingEntityName],
                MappingEntitySourcePropertyName,
                MappingEntityTargetPropertyName,
                AdditionalProperties
            );

            // Override the given entities.
            if (overrideSource)
            {
                context.Entities[SourceEntityName] = remappedEntities;
            }
            else
            {
                context.Entities[ResultEntityName] = remappedEntities;
            }

            // Update the count.
            context[ResultEntityName + ":Count"] = context.DataStore.ContainsKey(SourceEntityName + ":Count") ? context[SourceEntityName + ":Count"] : remappedEntities.GetCount();

            return null;
        }
    }
}

namespace SelteRo.Common.Actions.Entities.Models
{
    public class RemappedContextList : ContextCollection
    {
        public ContextCollection Source { get; private set; }
        public ContextCollection Mapping { get; private set; }
        public string MappingEntitySourcePropertyName { get; private set; }
        public string MappingEntityTargetPropertyName { get; private set; }
        public override IList<ContextFieldDef> Properties { get; set; }

        /// <summary>
        /// Copy of the mapping rows taken once in the constructor; rows added to the mapping list
        /// later are not seen.
        /// </summary>
        private List<ContextEntity> _Mapping;

        public IDictionary<string, string> AdditionalProperties { get; set; }

        public ActionContext Context { get; set; }

        public override ContextCollection Filter(PlantAnApp.Lib.Orm.Criteria.ICriteria criteria)
        {
            return this;
        }

        public RemappedContextList(
            ActionContext context,
            ContextCollection source,
            ContextCollection mapping,
            string mappingEntitySourcePropertyName, 
            string mappingEntityTargetPropertyName,
            IDictionary<string, string> additionalProperties)
        {
            this.Source = source;
            this.Mapping = mapping;
            this.MappingEntitySourcePropertyName = mappingEntitySourcePropertyName;
            this.MappingEntityTargetPropertyName = mappingEntityTargetPropertyName;
            this.AdditionalProperties = additionalProperties;
            this.Context = context;

            _Mapping = Mapping.ToList();

            // Both names are checked case-insensitively against the mapping list's property
            // definitions; the constructor throws if either is missing.
            if (!Mapping.Properties.Any(y => string.Equals(y.Name, MappingEntityTargetPropertyName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Exception($"The mapping entity does not contain a {MappingEntityTargetPropertyName} property.");
            }

            if (!Mapping.Properties.Any(y => string.Equals(y.Name, MappingEntitySourcePropertyName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Exception($"The mapping entity does not contain a {MappingEntitySourcePropertyName} property.");
            }

            // One property definition per mapping row, named by its target value, followed by one
            // per additional property key. A target repeated in two mapping rows appears twice.
            var properties = _Mapping.Select(x => x.Fields[MappingEntityTargetPropertyName].ValueObj?.ToString());
            Properties = new List<ContextFieldDef>();
            foreach (var item in properties)
            {
                Properties.Add(new ContextFieldDef() { Name = item });
            }

            foreach (var item in AdditionalProperties.Keys)
            {
                Properties.Add(new ContextFieldDef() { Name = item });
            }
        }

        /// <summary>
        /// Each enumeration builds fresh entities from the source's current contents. The entity
        /// name is kept, and only mapped fields and additional properties are carried over.
        /// </summary>
        public override IEnumerator<ContextEntity> GetEnumerator()
		{
            foreach (var entity in Source)
            {
                var result = new ContextEntity()
                {
                    Name = entity.Name
                };

                // expose the source fields as tokens
                foreach (var pair in entity.Fields)
                {
                    // Source fields are written into the context before the templates are
                    // evaluated, so a template can use a source field by its key. They stay in the
                    // context afterwards, holding the last entity's values.
                    Context[pair.Key] = pair.Value;
                }

                foreach (var item in _Mapping)
                {
                    var sourcePropertyName = item.Fields[MappingEntitySourcePropertyName].ValueObj?.ToString();
                    var targetPropertyName = item.Fields[MappingEntityTargetPropertyName].ValueObj?.ToString();

                    // A source field not named by any mapping row is dropped. For example, the row
                    // (source "qty", target "Quantity") on an entity whose "qty" holds 5 gives
                    // "Quantity" = 5, and an entity without "qty" gets no "Quantity" field.
                    if (entity.Fields.ContainsKey(sourcePropertyName))
                    {
                        // If several mapping rows share a target, the last matching row's value
                        // wins.
                        result.Fields[targetPropertyName] = new ContextField()
                        {
                            Id = targetPropertyName,
                            Name = targetPropertyName,
                            ValueObj = entity.Fields[sourcePropertyName].ValueObj,
                        };
                    }
                }

                // Additional properties are computed once per row, also without mapping rows.
                foreach(var additionalProperty in AdditionalProperties)
                {
                    // Evaluated for every entity, even when no mapping row matched; a key equal to
                    // a mapped target overwrites the mapped value.
                    result.Fields[additionalProperty.Key] = new ContextField()
                    {
                        Id = additionalProperty.Key,
                        Name = additionalProperty.Key,
                        ValueObj = Context.ApplyAllTokens(additionalProperty.Value),
                    };
                }
                yield return result;
            }
		}
	}
}
