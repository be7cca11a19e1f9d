using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure.Internal;

namespace Platform.EntityFramework.Extensions
{
    /// <summary>
    /// Class containing DbContextOptionsBuilder mutations
    /// </summary>
    public static class DbContextOptionsBuilderExtensions
    {
        /// <summary>
        /// A named, shared-cache in-memory database means every connection using this string in the
        /// process sees the same data.
        /// </summary>
        private static string MemoryConnectionString => "Data Source=file:memdb?mode=memory&cache=shared";
        /// <summary>
        /// Holds connections for the whole process life so the shared in-memory database stays
        /// alive between contexts.
        /// </summary>
        private static ConcurrentDictionary<string, SqliteConnection> SqliteConnections = new ConcurrentDictionary<string, SqliteConnection>();

        /// <summary>
        /// GetOrAdd with a single key means at most one keeper connection is stored, though under a
        /// race the factory may run more than once.
        /// </summary>
        private static void InitializeInMemorySqlite()
        {
            //Create instance to ensure collation registration
            SqliteConnections.GetOrAdd(MemoryConnectionString, (n) =>
            {
                // Keep connection alive once this method finish since Sqlite will dispose in memory database when there is no connection alive
                var connection = new SqliteConnection(MemoryConnectionString);
                // SQLite drops an in-memory database once its last connection closes, so this
                // connection is left open and never disposed.
                connection.Open();
                return connection;
            });
        }

        /// <summary>
        /// The collation is registered again on every open, because custom collations belong to one
        /// connection rather than to the database.
        /// </summary>
        private static SqliteConnection CreateSqliteConnection(string connectionString)
        {
            //Create connection
            var response = new SqliteConnection(connectionString);

            //Automatic Collation configurations
            response.StateChange += (object s, StateChangeEventArgs e) =>
            {
                var connection=((SqliteConnection)s);
                // "NOCASE" is registered under SQLite's built-in name, using a .NET
                // case-insensitive string comparison.
                if (e.CurrentState==ConnectionState.Open)
                    connection.CreateCollation("NOCASE", (string x, string y) => string.Compare(x, y, true));
            };

            //Return connection
            return response;
        }

        /// <summary>
        /// Configures the context to connect an in memory query notifications aware Microsoft.Data.Sqlite database.
        /// Use this helper method to enable ChangeMonitoring tests for code using Microsoft.Data.Sqlite Sqlite inmemory databases
        /// </summary>
        /// <remarks>
        /// This is the way to use in memory sqlite database sharing access and connection on the same database instance
        /// https://github.com/aspnet/EntityFrameworkCore/issues/331
        /// </remarks>
        /// <param name="builder">Database context options builder</param>
        /// <param name="options">Additional <see cref="SqliteDbContextOptionsBuilder" /> configurations</param>
        /// <returns>DbContextOptionsBuilder</returns>
        public static DbContextOptionsBuilder UseSqliteInMemorySharedDatabase(this DbContextOptionsBuilder builder, Action<SqliteDbContextOptionsBuilder> options = null)
        {
            //Configure in memory mode
            InitializeInMemorySqlite();

            //Create connection
            var connection = CreateSqliteConnection(MemoryConnectionString);

            //Create conntext
            builder.UseSqlite(connection, options);

            //Return builder
            return builder;
        }
    }
}
