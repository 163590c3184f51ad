// Stand-in for the application framework's entity lists (PlantAnApp): named lists of records
// that workflows build, walk and turn into JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PlantAnApp.Lib.Orm.Criteria;

namespace PlantAnApp.Lib.Helpers.Types
{
    public abstract class ContextCollection : IEnumerable<ContextEntity>
    {
        public virtual IList<ContextFieldDef> Properties { get; set; } = new List<ContextFieldDef>();

        public abstract IEnumerator<ContextEntity> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public virtual int GetCount()
        {
            return this.Count();
        }

        /// <summary>
        /// A list of the entities that meet the predicate, with the same properties.
        /// </summary>
        public ContextCollection Where(Func<ContextEntity, bool> predicate)
        {
            return new ContextList { Properties = Properties, Entities = Enumerable.Where(this, predicate).ToList() };
        }

        /// <summary>
        /// A list of the entities whose fields meet the criteria, with the same properties.
        /// </summary>
        public virtual ContextCollection Filter(ICriteria criteria)
        {
            return Where(entity => criteria.IsMatch(name => entity.Fields.TryGetValue(name, out var field) ? field?.ValueObj : null));
        }
    }

    public class ContextList : ContextCollection
    {
        public List<ContextEntity> Entities { get; set; } = new List<ContextEntity>();

        public override IEnumerator<ContextEntity> GetEnumerator()
        {
            return Entities.GetEnumerator();
        }

        public override int GetCount()
        {
            return Entities.Count;
        }
    }

    public class ContextEntity
    {
        public string Name { get; set; }

        public Dictionary<string, ContextField> Fields { get; set; } = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, ContextField> SpecialFields { get; set; } = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A copy whose fields can change without touching this entity.
        /// </summary>
        public ContextEntity Clone()
        {
            return new ContextEntity
            {
                Name = Name,
                Fields = Fields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.Clone(), StringComparer.OrdinalIgnoreCase),
                SpecialFields = SpecialFields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.Clone(), StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Writes the mapped fields (field name to column name) into the row; a missing value, or
        /// an empty one for a column that is not text, is written as DBNull.
        /// </summary>
        public void FillDataRow(System.Data.DataRow row, IDictionary<string, string> props)
        {
            foreach (var prop in props)
            {
                var name = prop.Value.Trim('[', ']');
                var column = row.Table.Columns[name] ?? throw new ArgumentException("Column '" + name + "' does not belong to table " + row.Table.TableName + ".");
                var value = Fields.TryGetValue(prop.Key, out var field) ? field?.ValueObj : null;
                var isEmpty = value == null || (value is string text && text.Length == 0 && column.DataType != typeof(string));
                row[column] = isEmpty ? DBNull.Value : value;
            }
        }
    }

    /// <summary>
    /// One property of an entity list; Type is typeof(ContextCollection) or typeof(ContextEntity)
    /// for values that name a nested list or item.
    /// </summary>
    public class ContextFieldDef
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        public ContextFieldDef Clone()
        {
            return (ContextFieldDef)MemberwiseClone();
        }
    }
}
