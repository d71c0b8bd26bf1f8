/*
 * Holds a query result as rows of column-name-to-value maps, a row count and the source DataTable,
 * plus a list of error messages; both lists start empty.
 */
using System.Collections.Generic;
using System.Data;

namespace data.sql.v1.DB
{
    public class DBResponse
    {
        public DBResult result = new DBResult();
        public List<string> Errors = new List<string>();

        public class DBResult
        {
            public List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            public int rowsCount;
            public DataTable tableOrigin;
        }
    }
}
