// Stand-in for the installer host: its dynamic data entities.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Any value by property name, case aside; null for a name that it does not hold.
        /// </summary>
        public object this[string name]
        {
            get { return values.TryGetValue(name, out var value) ? value : null; }
            set { values[name] = value; }
        }

        /// <summary>The names that it holds (own).</summary>
        public IEnumerable<string> Names => values.Keys;
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
    }
}
