/*
 * Builds the NHibernate session factory for a single SQLite file accessed through
 * Microsoft.Data.Sqlite. Mapping classes are collected from the public types of the given
 * assemblies. The schema is exported only when the file does not exist yet, so an existing file
 * keeps its tables as they are even after a mapping changes. SqliteDriver binds every Guid
 * parameter as text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using NHibernate.Tool.hbm2ddl;

namespace Pegasus.Backend.Core.Repositories
{
    /// <summary>The database: one SQLite file, its schema created when the file is new.</summary>
    public static class Database
    {
        public static ISessionFactory CreateSessionFactory(string databaseFile, IEnumerable<Assembly> mappingAssemblies)
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Driver<SqliteDriver>();
                db.Dialect<SQLiteDialect>();
                // Default Timeout sets Microsoft.Data.Sqlite's command timeout, in seconds.
                db.ConnectionString = "Data Source=" + databaseFile + ";Default Timeout=5";
                // With None, NHibernate does not read reserved words from the database, so it does
                // not automatically quote table or column names.
                db.KeywordsAutoImport = Hbm2DDLKeyWords.None;
                // deferred transactions: a write on another session may run inside an open one
                db.IsolationLevel = IsolationLevel.ReadUncommitted;
            });
            var mapper = new ModelMapper();
            foreach (var assembly in mappingAssemblies)
            {
                // Only exported (public) types are passed, and the mapper takes the mapping
                // classes among them. A non-public mapping class is skipped.
                mapper.AddMappings(assembly.GetExportedTypes());
            }
            configuration.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
            if (!File.Exists(databaseFile))
            {
                // Create(false, true) runs the DDL against the database without printing the
                // script. Opening the connection creates the SQLite file.
                new SchemaExport(configuration).Create(false, true);
            }
            return configuration.BuildSessionFactory();
        }
    }

    /// <summary>NHibernate's driver for Microsoft.Data.Sqlite; a Guid is stored as its text.</summary>
    public class SqliteDriver : ReflectionBasedDriver
    {
        /// <summary>
        /// The driver assembly and its connection and command types are loaded by name at runtime.
        /// </summary>
        public SqliteDriver()
            : base("Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite",
                "Microsoft.Data.Sqlite.SqliteConnection", "Microsoft.Data.Sqlite.SqliteCommand")
        {
        }

        public override bool UseNamedPrefixInSql => true;

        public override bool UseNamedPrefixInParameter => true;

        public override string NamedPrefix => "@";

        /// <summary>
        /// Because this is false, NHibernate does not keep two data readers open on one connection
        /// at the same time.
        /// </summary>
        public override bool SupportsMultipleOpenReaders => false;

        public override void AdjustCommand(DbCommand command)
        {
            foreach (DbParameter parameter in command.Parameters)
            {
                // Each Guid is rewritten to its default string form, lowercase with hyphens, so it
                // compares as text with the Guid text stored in the file.
                if (parameter.Value is Guid guid)
                {
                    parameter.DbType = DbType.String;
                    parameter.Value = guid.ToString();
                }
            }
            // The base driver runs after the conversion, so it sees string parameters.
            base.AdjustCommand(command);
        }
    }
}
