/*
 * Adds one item to a named entity list in the action context. The item is built from a
 * name-to-value map whose keys and values are resolved through tokens. The list stored under
 * EntityName is rebuilt on each call: its property definitions come from this call's keys, earlier
 * items are carried over, and the new item is appended last.
 */
using PlantAnApp.Lib.Helpers.Types;
using System.Collections.Generic;

namespace SelteRo.Common.Actions.Entities
{
    public class CreateEntity : IActionImpl
    {
        [ActionParameter(Scope = eActionParameterScope.JavaScriptOnly, ApplyTokens = true)]
        public string EntityName { get; set; }

        [ActionParameter(Scope = eActionParameterScope.JavaScriptOnly, ApplyTokens = false)]
        public IDictionary<string, string> EntityProps { get; set; }

        #region Action methods

        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
        }

        public IActionResult Execute(ActionContext context)   //Be carefull with the wording. The EntityName can be an expression.
        {
            // Creating an empty list first means the carry-over below finds a list for this name
            // even on the first call.
            if (!context.Entities.ContainsKey(EntityName))
            {
                context.Entities[EntityName] = new ContextList();
            }

            // A fresh list replaces the stored one so its property definitions match this call's
            // keys only.
            ContextList colContexts = new ContextList();

            foreach (var entityField in EntityProps)
            {
                colContexts.Properties.Add(new ContextFieldDef()
                {
                    Name = context.ApplyAllTokens(entityField.Key)
                });
            }

            if (context.Entities.ContainsKey(EntityName))
            {
                // Earlier items under this name are copied in ahead of the new one, so repeated
                // calls accumulate items in call order.
                colContexts.Entities.AddRange(context.Entities[EntityName]);
            }

            context.Entities[EntityName] = colContexts;

            ContextEntity entity = new ContextEntity();

            // Keys are resolved the same way as above, so field names match the definitions. If
            // two keys resolve to one name, the later pair overwrites the earlier field.
            foreach (KeyValuePair<string, string> field in EntityProps)
            {
                var fieldName = context.ApplyAllTokens(field.Key);
                var fieldValue = context.ApplyAllTokens(field.Value);

                entity.Fields[fieldName] = new ContextField()
                {
                    Id = fieldName,
                    Name = fieldName,
                    ValueObj = fieldValue
                };
            }

            colContexts.Entities.Add(entity);

            return null;
        }
        #endregion
    }
}
