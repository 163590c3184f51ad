/*
 * Stores a one-item entity list in the action context under a key made of a fixed prefix plus
 * EntityName, replacing anything already there. Each row of EntityProps supplies a property name,
 * value and type text, all token-resolved. The type picks a field type that is set on both the
 * property definition and the item's field, so the two stay aligned.
 */
using PlantAnApp.Lib.Helpers.Types;
using System;
using System.Collections.Generic;

namespace SelteRo.Common.Actions.Entities
{
    public class CreateEntityItem : IActionImpl
    {
        [ActionParameter(ApplyTokens = true)]
        public string EntityName { get; set; }

        [ActionParameter(ApplyTokens = false)]
        public ListOfItems EntityProps { get; set; }

        #region Action methods

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        public IActionResult Execute(ActionContext context)
        {
            // Because of the prefix, this key differs from the bare name that CreateEntity uses
            // for the same EntityName; readers must add the same prefix.
            string cEntityName = "7ef9891a-c5b2-4d09-9e31-0075f42d49cb_" + EntityName;

            ContextList props = new ContextList();
            ContextEntity entityItem = new ContextEntity();

            foreach (Dictionary<string, object> itemProp in EntityProps)
            {
                SettingsDictionary propValues = new SettingsDictionary(itemProp);
                string cPropName = context.ApplyAllTokens(propValues.GetValue("PropertyName", ""));
                string cPropValue = context.ApplyAllTokens(propValues.GetValue("PropertyValue", ""));
                // The parse result is ignored and parsing is case-sensitive. On a missing or
                // unrecognized name, the out value is the enum's zero value.
                Enum.TryParse(context.ApplyAllTokens(propValues.GetValue("PropertyType", "")), out ePropType eItemType);

                Type eFieldTypeValue = null;
                // Only ListProperty and ObjectProperty set a type; any other kind leaves Type null
                // on both the definition and the field.
                switch (eItemType)
                {
                    case ePropType.ListProperty:
                        eFieldTypeValue = typeof(ContextCollection);
                        break;
                    case ePropType.ObjectProperty:
                        eFieldTypeValue = typeof(ContextEntity);
                        break;
                    default:
                        break;

                }

                props.Properties.Add(new ContextFieldDef()
                {
                    Name = cPropName,
                    Type = eFieldTypeValue
                });

                // Duplicate resolved names overwrite the field here, but each still adds its own
                // property definition above.
                entityItem.Fields[cPropName] = new ContextField()
                {
                    Id = cPropName,
                    Name = cPropName,
                    ValueObj = cPropValue,
                    Type = eFieldTypeValue
                };
            }

            props.Entities.Add(entityItem);
            // Plain assignment replaces any earlier list under this key, so unlike CreateEntity,
            // items do not accumulate across calls.
            context.Entities[cEntityName] = props;

            return null;
        }
        #endregion
    }
}
