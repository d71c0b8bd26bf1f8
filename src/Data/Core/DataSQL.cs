/*
 * Runs SQL against the configured server and returns results or errors in a DBResponse instead of
 * throwing. Every public method builds either SQL text or a stored procedure name plus a parameter
 * list, and passes both to Execute, which opens a new connection for each call. InsertData and
 * UpdateData call Bind first, so the @p1, @p2 names in the SQL text match the parameter names
 * Execute creates. Callers must check Errors.Count, because database failures come back as
 * messages. MasiveSaveData chains RunCommand and InsertData row by row and stops at the first
 * error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using data.sql.v1.DB;

namespace data.sql.v1.Core
{
    public class DataSQL
    {
        /// <summary>
        /// Execute reads Settings from this for the provider and connection string, and InsertData
        /// reads _transactRules and _transactField from it.
        /// </summary>
        public DataConfig.Server ConfigServer;

        public DataSQL(DataConfig.Server server)
        {
            ConfigServer = server;
        }

        public DBResponse RunQuery(string sql, Dictionary<string, object> parameters = null, CommandType type = CommandType.Text)
        {
            // A null dictionary becomes an empty one. The items get no param, so Execute names
            // each parameter by its key, and rows are read back.
            return Execute(sql, type, (parameters ?? new Dictionary<string, object>()).Select(p => new DBRequest.ItemDBRequest { name = p.Key, value = p.Value }), true);
        }

        /// <summary>
        /// The procedure name is transactRules, a dot, then the value of the item named
        /// transactField; that item is not sent as a parameter. For example, rules "dbo" and an
        /// item script = "sp_x" call "dbo.sp_x". Only typeResult 1 reads rows; any other value runs
        /// a non-query.
        /// </summary>
        public DBResponse RunQuery(DBRequest request, string transactRules, string transactField, int typeResult = 0)
        {
            var script = request.search_item_value(transactField, request.items);
            return Execute(transactRules + "." + script, CommandType.StoredProcedure, request.items.Where(i => i.name != transactField), typeResult == 1);
        }

        public DBResponse InsertData(DBRequest request)
        {
            // Each item whose action is GetQueryId gets its value from a procedure call made with
            // only the transactField argument. The value is read from row 0, in the column named
            // by the "column" argument. A failing call returns its response before anything is
            // inserted.
            foreach (var item in request.items.Where(i => i.action != null && i.action.name == "GetQueryId"))
            {
                var action = new DBRequest { items = item.action.args.Where(a => a.name == ConfigServer._transactField).ToList() };
                var id = RunQuery(action, ConfigServer._transactRules, ConfigServer._transactField, 1);
                if (id.Errors.Count > 0)
                {
                    return id;
                }
                item.value = id.result.rows[0][action.search_item_value("column", item.action.args).ToString()];
            }
            // Bind must run before the SQL is formatted, because the VALUES list reads i.param.
            // For example, items A and B give "INSERT INTO T (A, B) VALUES (@p1, @p2)".
            Bind(request.items);
            return Execute(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", request.table, string.Join(", ", request.items.Select(i => i.name)), string.Join(", ", request.items.Select(i => "@" + i.param))), CommandType.Text, request.items, false);
        }

        public DBResponse UpdateData(DBRequest request)
        {
            Bind(request.items);
            // The condition is appended as given. Only the SET values travel as parameters.
            return Execute(string.Format("UPDATE {0} SET {1} WHERE {2}", request.table, string.Join(", ", request.items.Select(i => i.name + " = @" + i.param)), request.condition), CommandType.Text, request.items, false);
        }

        public DBResponse RunCommand(string sql)
        {
            return Execute(sql, CommandType.Text, Enumerable.Empty<DBRequest.ItemDBRequest>(), false);
        }

        /// <summary>
        /// Returns "OK" or the first error message. Each row is its own InsertData call on its own
        /// connection, so rows inserted before a failing row are not undone here.
        /// </summary>
        public string MasiveSaveData(string table, DataTable rows, bool truncateFirst)
        {
            if (truncateFirst)
            {
                var truncate = RunCommand("TRUNCATE TABLE " + table);
                if (truncate.Errors.Count > 0)
                {
                    return truncate.Errors[0];
                }
            }
            foreach (DataRow row in rows.Rows)
            {
                var request = new DBRequest { table = table };
                foreach (DataColumn column in rows.Columns)
                {
                    request.add_item(column.ColumnName, row[column]);
                }
                var response = InsertData(request);
                if (response.Errors.Count > 0)
                {
                    return response.Errors[0];
                }
            }
            return "OK";
        }

        /// <summary>
        /// Numbering is 1-based and by position, and it overwrites any earlier param: the third
        /// item becomes p3.
        /// </summary>
        void Bind(List<DBRequest.ItemDBRequest> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].param = "p" + (i + 1);
            }
        }

        /// <summary>
        /// When readRows is false the response has no rows and rowsCount is left as constructed.
        /// </summary>
        DBResponse Execute(string sql, CommandType type, IEnumerable<DBRequest.ItemDBRequest> items, bool readRows)
        {
            var response = new DBResponse();
            var settings = ConfigServer.Settings;
            // This call sits outside the try, so a provider lookup failure reaches the caller as
            // an exception.
            var factory = DbProviderFactories.GetFactory(settings.ProviderName);
            try
            {
                using (var connection = factory.CreateConnection())
                using (var command = connection.CreateCommand())
                {
                    connection.ConnectionString = settings.ConnectionString;
                    command.CommandText = sql;
                    command.CommandType = type;
                    foreach (var item in items)
                    {
                        var parameter = command.CreateParameter();
                        // Bound items use p1..pn. Items from RunQuery have no param and fall back
                        // to their own name.
                        parameter.ParameterName = item.param ?? item.name;
                        // A null value is sent as DBNull so that the database receives SQL NULL.
                        parameter.Value = item.value ?? DBNull.Value;
                        if (item.type == "file")
                        {
                            parameter.DbType = DbType.Binary;
                        }
                        command.Parameters.Add(parameter);
                    }
                    connection.Open();
                    if (!readRows)
                    {
                        command.ExecuteNonQuery();
                        return response;
                    }
                    var table = new DataTable();
                    using (var reader = command.ExecuteReader())
                    {
                        table.Load(reader);
                    }
                    foreach (DataRow row in table.Rows)
                    {
                        // DBNull becomes null, and keys ignore case, so row["nombre_archivo"] and
                        // row["NOMBRE_ARCHIVO"] find the same column.
                        response.result.rows.Add(table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c] == DBNull.Value ? null : row[c], StringComparer.OrdinalIgnoreCase));
                    }
                    response.result.rowsCount = table.Rows.Count;
                    response.result.tableOrigin = table;
                }
            }
            catch (DbException e)
            {
                // Only DbException is caught. Any other exception propagates to the caller.
                response.Errors.Add(e.Message);
            }
            return response;
        }
    }
}
