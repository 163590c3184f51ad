/*
 * Copies one page of an entity list into a new list under another name, leaving the source
 * untouched. Paging is zero-based: Page 2 with PageSize 10 skips 20 entities and clones the next
 * 10, and a page past the end yields an empty list. Property definitions are cloned too, and any
 * existing list under the output name is replaced.
 */
using System;
using System.Linq;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Entities
{
    public class PaginateEntityList : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string EntityName { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public int PageSize { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public int Page { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string OutputEntityName { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            // nothing to do
        }

        public IActionResult Execute(ActionContext context)
        {
            // A missing source list throws, even when no output name is set.
            if (!context.Entities.TryGetValue(EntityName, out var entity))
            {
                throw new Exception($"Could not find the source entity list named '{EntityName}'.");
            }

            // With a blank output name there is nowhere to store the page, so nothing is computed.
            if (string.IsNullOrWhiteSpace(OutputEntityName))
            {
                return null;
            }

            // clone the entries and create a new context list so the original list does not suffer changes
            context.Entities[OutputEntityName] = new ContextList
            {
                Properties = entity.Properties.Select(cfd => cfd.Clone()).ToList(),
                Entities = entity
                    .Skip(Page * PageSize)
                    .Take(PageSize)
                    .Select(entry => entry.Clone())
                    .ToList()
            };

            return null;
        }
    }
}
