// Stand-in for the application framework's query criteria (PlantAnApp): conditions on named
// values that a record, such as an entity of a list, meets or not.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PlantAnApp.Lib.Orm.Criteria
{
    public interface ICriteria
    {
        /// <summary>
        /// Whether the record meets the condition; the function reads the record's value of a
        /// name, null when it has none.
        /// </summary>
        bool IsMatch(Func<string, object> valueOf);
    }

    /// <summary>
    /// Values are compared as invariant text, so a field holding "5" equals 5.
    /// </summary>
    public class Eq : ICriteria
    {
        public Eq(string propertyName, object value)
        {
            PropertyName = propertyName;
            Value = value;
        }

        public string PropertyName { get; }

        public object Value { get; }

        public bool IsMatch(Func<string, object> valueOf)
        {
            var actual = valueOf(PropertyName);
            return actual == null || Value == null
                ? actual == Value
                : Convert.ToString(actual, CultureInfo.InvariantCulture) == Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Met when every restriction is; with none it is always met.
    /// </summary>
    public class And : ICriteria
    {
        public List<ICriteria> Restrictions { get; } = new List<ICriteria>();

        public bool IsMatch(Func<string, object> valueOf)
        {
            return Restrictions.All(r => r.IsMatch(valueOf));
        }
    }

    public class Not : ICriteria
    {
        public Not(ICriteria criteria)
        {
            Criteria = criteria;
        }

        public ICriteria Criteria { get; }

        public bool IsMatch(Func<string, object> valueOf)
        {
            return !Criteria.IsMatch(valueOf);
        }
    }
}
