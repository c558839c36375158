using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pegasus.Backend.Engines.DataEngine;

namespace DataEngine.Tests
{
    /// <summary>The engine as the program wires it, on a new database file, fed command lines.</summary>
    public sealed class Engine : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private DataEngineHost _host;

        public Engine()
        {
            // Each engine gets its own database file, so tests can run in parallel without seeing
            // each other's rows.
            DatabaseFile = Path.Combine(Path.GetTempPath(), "dataengine-" + Guid.NewGuid() + ".db");
            _host = new DataEngineHost(DatabaseFile, _output, Errors);
        }

        public string DatabaseFile { get; }

        public StringWriter Errors { get; } = new StringWriter();

        public static string Line(string className, object command)
        {
            return className + " " + JsonSerializer.Serialize(command);
        }

        /// <summary>Handles the lines; returns the events they printed, as (type, JSON).</summary>
        public List<(string Type, JsonElement Json)> Send(params string[] lines)
        {
            // The output writer keeps everything printed since construction, including across
            // Restart. Only what follows this mark belongs to these lines.
            int start = _output.GetStringBuilder().Length;
            foreach (var line in lines)
            {
                // Blocking here makes sure each line's events are fully printed before the next
                // line or the read below.
                _host.Handle(line).GetAwaiter().GetResult();
            }
            // Each event is one line: its type, a space, then JSON. A line with no space makes
            // Substring throw.
            return _output.ToString().Substring(start).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line =>
            {
                int space = line.IndexOf(' ');
                return (line.Substring(0, space), JsonDocument.Parse(line.Substring(space + 1)).RootElement);
            }).ToList();
        }

        /// <summary>Handles one command and returns the last event of that type it printed.</summary>
        public JsonElement Send(string eventType, string className, object command)
        {
            // Last throws if no event of this type was printed, which fails the calling test.
            return Send(Line(className, command)).Last(e => e.Type == eventType).Json;
        }

        /// <summary>Runs SQL on the database file and returns its first value.</summary>
        public object Sql(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + DatabaseFile))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                // SQLite returns count(*) as a long, which is why the tests compare with 1L and
                // 0L.
                return command.ExecuteScalar();
            }
        }

        public void Restart()
        {
            // The new host opens the same file and writes to the same output, so stored data must
            // survive the restart.
            _host.Dispose();
            _host = new DataEngineHost(DatabaseFile, _output, Errors);
        }

        public void Dispose()
        {
            _host.Dispose();
            // Pooled connections can keep the file open, and File.Delete would then fail.
            SqliteConnection.ClearAllPools();
            File.Delete(DatabaseFile);
        }
    }
}
