/*
 * Produces a sorted copy of an entity list under a new name, leaving the source list untouched. It
 * checks that the source list exists and declares the sort property, then clones each entity and
 * property definition and orders the clones by the ValueObj of that field. Nothing is written when
 * OutputEntityName is blank.
 */
using System;
using System.Linq;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Entities
{
    public class OrderEntityList : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string EntityName { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string SortProperty { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public OrderDirection SortDirection { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string OutputEntityName { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            // nothing to do
        }

        public IActionResult Execute(ActionContext context)
        {
            if (!context.Entities.TryGetValue(EntityName, out var entity))
            {
                throw new Exception($"Could not find the source entity list named '{EntityName}'.");
            }
            // The property check ignores case; the later Fields[SortProperty] lookup needs each
            // entity to actually have that field, or the sort throws when the list is
            // materialised.
            if (!entity.Properties.Any(p => string.Equals(SortProperty, p.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Exception("Could not find the specified sort property in the source entity list.");
            }

            // Both checks above run first, so a missing source list or property throws even when
            // there is nowhere to write.
            if (string.IsNullOrWhiteSpace(OutputEntityName))
            {
                return null;
            }

            // clone the entries and create a new context list so the original list does not suffer changes
            var entries = entity.Select(entry => entry.Clone());

            if (SortDirection == OrderDirection.Descending)
            {
                // Values are compared as objects with the default comparer, so a null value sorts
                // before any non-null one.
                entries = entries.OrderByDescending(entry => entry.Fields[SortProperty].ValueObj);
            }
            else
            {
                entries = entries.OrderBy(entry => entry.Fields[SortProperty].ValueObj);
            }

            // Any existing list with the output name is replaced, and it gets cloned property
            // definitions.
            context.Entities[OutputEntityName] = new ContextList
            {
                Properties = entity.Properties.Select(cfd => cfd.Clone()).ToList(),
                Entities = entries.ToList()
            };

            return null;
        }
    }
}
