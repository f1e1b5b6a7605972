// The example host: does the installer host's part, running the install plug-ins on an SQLite database file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Kingdee.BOS;
using Kingdee.BOS.Install.Core;
using Microsoft.Data.Sqlite;

/// <summary>
/// Reads the database file and options from the command line into one Context, creates the file
/// from schema.sql beside the program if it is missing, and loads the concrete AbstractKDInstaller
/// subclasses of the InstallPlugIns assembly, sorted by name. Every plug-in gets OnPreInstall
/// before any gets OnPostInstall, and a call that throws is printed while the run goes on.
/// </summary>
public class ExampleHost
{
    /// <summary>
    /// ExampleHost &lt;database file&gt; [--category NAME] [--type NAME] [plug-in class name ...]
    /// </summary>
    public static void Main(string[] args)
    {
        // With no arguments this throws before anything else runs.
        var file = args[0];
        var context = new Context
        {
            DBId = Path.GetFileNameWithoutExtension(file),
            DataCenterName = Path.GetFileNameWithoutExtension(file),
            ConnectionString = new SqliteConnectionStringBuilder { DataSource = file }.ToString()
        };
        var names = new List<string>();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--category")
            {
                // The next argument is the value. Enum.Parse is case-sensitive and also takes a
                // number, so "Center" and "1" both give 1.
                context.DatabaseCategory = Enum.Parse<Context.DataBaseCategory>(args[++i]);
            }
            else if (args[i] == "--type")
            {
                context.DatabaseType = Enum.Parse<DatabaseType>(args[++i]);
            }
            else
            {
                // Any other argument, including an unknown option, is taken as a plug-in class
                // name.
                names.Add(args[i]);
            }
        }

        // This is checked before any connection opens, since opening one creates the file.
        if (!File.Exists(file))
        {
            using (var con = new SqliteConnection(context.ConnectionString))
            using (var cmd = con.CreateCommand())
            {
                con.Open();
                cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
                cmd.ExecuteNonQuery();
            }
        }

        var host = new ExampleHost();
        // Names must match Type.Name exactly, without the namespace, and a name that matches no
        // type is skipped.
        var plugIns = Assembly.Load("InstallPlugIns").GetTypes()
            .Where(type => type.IsSubclassOf(typeof(AbstractKDInstaller)) && !type.IsAbstract && (names.Count == 0 || names.Contains(type.Name)))
            .OrderBy(type => type.Name, StringComparer.Ordinal)
            .Select(type => (AbstractKDInstaller)Activator.CreateInstance(type))
            .ToList();
        var steps = new Action<AbstractKDInstaller>[]
        {
            plugIn => plugIn.OnPreInstall(host, plugIn),
            plugIn => plugIn.OnPostInstall(host, plugIn)
        };
        // Phases run in the outer loop and plug-ins in the inner one, so for A and B the calls are
        // A.Pre, B.Pre, A.Post, B.Post.
        foreach (var step in steps)
        {
            foreach (var plugIn in plugIns)
            {
                try
                {
                    plugIn.Context = context;
                    step(plugIn);
                }
                catch (Exception ex)
                {
                    // A plug-in whose OnPreInstall threw still gets OnPostInstall.
                    Console.WriteLine($"{plugIn.GetType().Name}: {ex}");
                }
            }
        }
    }
}
