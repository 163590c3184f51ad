/*
 * Removes from a named entity list every entity that matches all the given field criteria. Each
 * criterion becomes an equality restriction on that field with its value tokenized; the
 * restrictions are combined with And and negated, so Filter keeps only entities that fail at least
 * one. A missing list or an empty criteria set leaves the context unchanged.
 */
using PlantAnApp.Lib.Orm.Criteria;
using PlantAnApp.Lib.Helpers.Types;
using System.Collections.Generic;

namespace SelteRo.Common.Actions.Entities
{
    public class RemoveEntities : IActionImpl
    {
        [ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = true)]
        public string EntityName { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Settings, ApplyTokens = false)]
        public IDictionary<string, string> Criteria { get; set; }


        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

		public IActionResult Execute(ActionContext context)
		{
            // A missing list is not an error; the action does nothing.
            if (!context.Entities.ContainsKey(EntityName))
            {
                return null;
            }

            var criteria = new And();
            foreach (var item in Criteria)
            {
                criteria.Restrictions.Add(new Eq(item.Key, context.ApplyAllTokens(item.Value)));
            }

            // With no criteria the list is left as it is rather than filtered.
            if (criteria.Restrictions.Count > 0)
            {
                // The filtered collection replaces the list under the same name. For example,
                // criteria {Status: "Closed"} keep only the entities whose Status is not "Closed".
                context.Entities[EntityName] = context.Entities[EntityName].Filter(new Not(criteria));
            }

            return null;
		}
	}
}
