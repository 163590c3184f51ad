// Stand-in for the application framework's token value (PlantAnApp): one form field or token of
// the running workflow.
using System;
using System.Collections.Generic;

namespace PlantAnApp.Lib.Helpers.Types
{
    public class ContextField
    {
        public string Name { get; set; }

        public string Id { get; set; }

        public object ValueObj { get; set; }

        /// <summary>
        /// The value's type where its source knows it, such as a SQL column's; typeof(ContextCollection)
        /// or typeof(ContextEntity) when the value names a nested list or item.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// What the form engine knows of the field, such as its "InputTypeStr".
        /// </summary>
        public IDictionary<string, object> Data { get; set; }

        public ContextField Clone()
        {
            return (ContextField)MemberwiseClone();
        }

        public override string ToString()
        {
            return ValueObj?.ToString() ?? "";
        }
    }
}
