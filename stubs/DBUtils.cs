// Stand-in for the installer host: its database access, done by SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public enum KDDbType
    {
        String,
        Int32,
        AnsiString,
        Xml
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            Value = value;
        }

        public SqlParam(string name, DbType dbType, object value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>(own)</summary>
        public string Name { get; }

        /// <summary>(own)</summary>
        public object Value { get; }
    }

    public class SqlObject
    {
        public SqlObject(string sql, List<SqlParam> param)
        {
            Sql = sql;
            Param = param;
        }

        /// <summary>(own)</summary>
        public string Sql { get; }

        /// <summary>(own)</summary>
        public List<SqlParam> Param { get; }
    }

    public static class DBUtils
    {
        public static int Execute(Context ctx, string sql, params SqlParam[] paramList)
        {
            return Execute(ctx, sql, paramList.ToList());
        }

        public static int Execute(Context ctx, string sql, List<SqlParam> paramList)
        {
            using (var con = Open(ctx))
            {
                var cmd = Command(con, null, sql, paramList);
                return cmd == null ? 0 : cmd.ExecuteNonQuery();
            }
        }

        public static void ExecuteBatch(Context ctx, List<string> sqlArray, int batchSize)
        {
            ExecuteBatch(ctx, sqlArray.Select(sql => new SqlObject(sql, new List<SqlParam>())).ToList());
        }

        /// <summary>
        /// All statements in order, in one transaction.
        /// </summary>
        public static void ExecuteBatch(Context ctx, List<SqlObject> sqlObjects)
        {
            using (var con = Open(ctx))
            using (var tx = con.BeginTransaction())
            {
                foreach (var sqlObject in sqlObjects)
                {
                    Command(con, tx, sqlObject.Sql, sqlObject.Param)?.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// The reader closes its connection when it is disposed.
        /// </summary>
        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paramList)
        {
            var con = Open(ctx);
            return Command(con, null, sql, paramList).ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql)
        {
            var dataSet = new DataSet();
            using (var reader = ExecuteReader(ctx, sql))
            {
                var table = dataSet.Tables.Add();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return dataSet;
        }

        /// <summary>
        /// One DynamicObject a row; NULL becomes null.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object dynamicObjectType = null,
            object callback = null, CommandType commandType = CommandType.Text, params SqlParam[] paramList)
        {
            var rows = new DynamicObjectCollection();
            using (var reader = ExecuteReader(ctx, sql, paramList))
            {
                while (reader.Read())
                {
                    var row = new DynamicObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static T ExecuteScalar<T>(Context ctx, string sql)
        {
            using (var con = Open(ctx))
            {
                var value = Command(con, null, sql, new List<SqlParam>()).ExecuteScalar();
                return value == null || value is DBNull ? default(T) : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public static bool IsExistTable(Context ctx, string tableName)
        {
            using (var reader = ExecuteReader(ctx, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND UPPER(name) = UPPER(@name)",
                new SqlParam("@name", KDDbType.String, tableName)))
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// Opens the context's database with the functions and views that the portable SQL uses (own).
        /// </summary>
        private static SqliteConnection Open(Context ctx)
        {
            var con = new SqliteConnection(ctx.ConnectionString);
            con.Open();
            con.CreateFunction("now", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            con.CreateFunction("NEWID", () => Guid.NewGuid().ToString());
            con.CreateFunction("to_date", (string text, string format) => text);
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"CREATE TEMP VIEW IF NOT EXISTS KSQL_USERTABLES AS
    SELECT UPPER(name) AS KSQL_TABNAME FROM main.sqlite_master WHERE type = 'table';
CREATE TEMP VIEW IF NOT EXISTS KSQL_USERCOLUMNS AS
    SELECT UPPER(t.name) AS KSQL_COL_TABNAME, UPPER(c.name) AS KSQL_COL_NAME
    FROM main.sqlite_master t, pragma_table_info(t.name) c WHERE t.type = 'table';
CREATE TEMP VIEW IF NOT EXISTS KSQL_INDEXES AS
    SELECT UPPER(name) AS KSQL_INDNAME FROM main.sqlite_master WHERE type = 'index';";
                cmd.ExecuteNonQuery();
            }
            return con;
        }

        /// <summary>
        /// The command for one statement; null where its IF condition does not hold (own).
        /// </summary>
        private static SqliteCommand Command(SqliteConnection con, SqliteTransaction tx, string sql, IEnumerable<SqlParam> paramList)
        {
            sql = Portable(con, tx, sql);
            if (sql == null)
            {
                return null;
            }
            var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            foreach (var param in paramList)
            {
                cmd.Parameters.AddWithValue(param.Name, param.Value ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// Turns the platform's portable SQL into SQLite's. An IF [NOT] EXISTS (query) runs its query
        /// and gives null where the condition does not hold; SQL that begins with /*dialect*/ goes as it is.
        /// </summary>
        private static string Portable(SqliteConnection con, SqliteTransaction tx, string sql)
        {
            if (sql.TrimStart().StartsWith("/*dialect*/", StringComparison.Ordinal))
            {
                return sql;
            }
            var condition = Regex.Match(sql, @"^\s*IF\s+(NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase);
            if (condition.Success)
            {
                int end = condition.Length;
                for (int depth = 1; depth > 0; end++)
                {
                    depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                }
                using (var query = con.CreateCommand())
                {
                    query.Transaction = tx;
                    query.CommandText = "SELECT EXISTS (" + Portable(con, tx, sql.Substring(condition.Length, end - 1 - condition.Length)) + ")";
                    bool exists = Convert.ToInt64(query.ExecuteScalar()) == 1;
                    return exists != condition.Groups[1].Success ? Portable(con, tx, sql.Substring(end)) : null;
                }
            }
            sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)(\w+)\s+WHERE\b", "DELETE FROM $1 WHERE", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            sql = Regex.Replace(sql, @"^\s*ALTER\s+TABLE\s+(\w+)\s+ADD\s*\((.*)\)\s*;?\s*$", "ALTER TABLE $1 ADD COLUMN $2",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Regex.Replace(sql, @"^\s*EXEC\s+P_ALTERPK\s+'(\w+)'\s*,\s*'(\w+)'\s*,\s*'(\w+)'\s*,\s*'\w*'\s*;?\s*$",
                "CREATE UNIQUE INDEX $1 ON $2 ($3)", RegexOptions.IgnoreCase);
        }
    }

    public static class DBReaderUtils
    {
        /// <summary>
        /// "" for NULL.
        /// </summary>
        public static string GetString(IDataReader reader, string fieldName)
        {
            return ObjectUtils.GetString(reader[fieldName]);
        }
    }
}
