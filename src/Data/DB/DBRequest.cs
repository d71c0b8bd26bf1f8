/*
 * Describes a database request as a type, a table, a condition and a list of named values; each
 * value may also carry a type, a parameter name and an action with its own argument items.
 */
using System.Collections.Generic;
using System.Linq;

namespace data.sql.v1.DB
{
    public class DBRequest
    {
        public const int TYPE_INSERT = 1;
        public int type;
        public string table;
        public string condition;
        public List<ItemDBRequest> items = new List<ItemDBRequest>();

        public void add_item(string name, object value, string type = null)
        {
            items.Add(new ItemDBRequest { name = name, value = value, type = type });
        }

        public object search_item_value(string name, List<ItemDBRequest> items)
        {
            // Searches the list passed in, not this request's own items, and matches on name or
            // param; it returns the first match's value, or null when nothing matches.
            var item = items.FirstOrDefault(i => i.name == name || i.param == name);
            return item == null ? null : item.value;
        }

        public class ItemDBRequest
        {
            public string name;
            public object value;
            public string type;
            public string param;
            public ItemDBAction action;
        }

        public class ItemDBAction
        {
            public string name;
            public List<ItemDBRequest> args;
        }
    }
}
