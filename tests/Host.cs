using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Install.Core;
using Microsoft.Data.Sqlite;
using Xunit;

// The log goes to standard output, which a test reads, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallPlugIns.Tests
{
    /// <summary>
    /// Does the host's part for a test: a database made from stubs/schema.sql, and a plug-in run as the
    /// example host runs it.
    /// </summary>
    public static class Host
    {
        public static Context NewDatabase(Context.DataBaseCategory category = 0, DatabaseType type = 0)
        {
            var file = Path.Combine(Path.GetTempPath(), "plugins-test-" + Guid.NewGuid().ToString("N") + ".db");
            var ctx = new Context
            {
                DBId = Path.GetFileNameWithoutExtension(file),
                DataCenterName = Path.GetFileNameWithoutExtension(file),
                DatabaseCategory = category,
                DatabaseType = type,
                ConnectionString = new SqliteConnectionStringBuilder { DataSource = file }.ToString()
            };
            Execute(ctx, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            return ctx;
        }

        /// <summary>
        /// Sets the plug-in's Context, calls OnPreInstall, then OnPostInstall; gives what it logged.
        /// </summary>
        public static string Run(Context ctx, AbstractKDInstaller plugIn)
        {
            var log = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(log);
            try
            {
                plugIn.Context = ctx;
                plugIn.OnPreInstall(typeof(Host), plugIn);
                plugIn.OnPostInstall(typeof(Host), plugIn);
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
            return log.ToString();
        }

        public static void Execute(Context ctx, string sql)
        {
            using (var con = new SqliteConnection(ctx.ConnectionString))
            using (var cmd = con.CreateCommand())
            {
                con.Open();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each row as its values joined by '|', NULL as "".
        /// </summary>
        public static List<string> Rows(Context ctx, string sql)
        {
            var rows = new List<string>();
            using (var con = new SqliteConnection(ctx.ConnectionString))
            using (var cmd = con.CreateCommand())
            {
                con.Open();
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// The schema and every row of the database, to tell whether a run changed anything.
        /// </summary>
        public static string Dump(Context ctx)
        {
            return string.Join("\n", Rows(ctx, "SELECT name, sql FROM sqlite_master ORDER BY name")
                .Concat(Rows(ctx, "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name")
                    .SelectMany(table => Rows(ctx, $"SELECT '{table}', * FROM \"{table}\""))));
        }
    }
}
