// Stand-in for the application framework's active-record ORM (PlantAnApp): each record type is a
// table of an in-memory store; records are saved and read back as copies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PlantAnApp.Lib.Orm.ActiveTable.Attributes;
using PlantAnApp.Lib.Orm.Criteria;

namespace PlantAnApp.Lib.Orm.ActiveTable
{
    public abstract class ActiveTableBase<T> where T : ActiveTableBase<T>
    {
        private static readonly List<T> Rows = new List<T>();
        private static int lastId;

        /// <summary>
        /// The first record, in the order of the named property (else as saved), that meets
        /// every restriction; null when none does.
        /// </summary>
        public static T GetOneByProperty(string orderBy, params ICriteria[] restrictions)
        {
            lock (Rows)
            {
                var rows = orderBy == null ? Rows : Rows.OrderBy(row => Value(row, orderBy)).ToList();
                return rows.FirstOrDefault(row => restrictions.All(r => r.IsMatch(name => Value(row, name))))?.Copy();
            }
        }

        /// <summary>
        /// A record whose identity key is 0 is inserted with the next key; else the record with
        /// that key is replaced.
        /// </summary>
        public void Save()
        {
            var key = typeof(T).GetProperties().First(p => p.GetCustomAttribute<PrimaryKeyAttribute>()?.IsIdentity == true);
            lock (Rows)
            {
                var id = (int)key.GetValue(this);
                if (id == 0)
                {
                    key.SetValue(this, id = ++lastId);
                }

                Rows.RemoveAll(row => (int)key.GetValue(row) == id);
                Rows.Add(Copy());
            }
        }

        private T Copy()
        {
            return (T)MemberwiseClone();
        }

        private static object Value(T row, string name)
        {
            return typeof(T).GetProperty(name)?.GetValue(row);
        }
    }
}

namespace PlantAnApp.Lib.Orm.ActiveTable.Restrictions
{
    public class Eq : PlantAnApp.Lib.Orm.Criteria.Eq
    {
        public Eq(string propertyName, object value)
            : base(propertyName, value)
        {
        }
    }
}

namespace PlantAnApp.Lib.Orm.ActiveTable.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(bool isIdentity = false)
        {
            IsIdentity = isIdentity;
        }

        /// <summary>
        /// The store gives the key of a new record.
        /// </summary>
        public bool IsIdentity { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class FieldAttribute : Attribute
    {
    }
}
