using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework;
using System;
using System.Collections.Concurrent;
using System.Data;

namespace Microsoft.EntityFrameworkCore;

public static class DbContextOptionsBuilderExtensions
{
    //not sure why but, for some reason,
    //all test in the project fail if the
    //Connection String uses the filename :memory:
    //they all pass if it uses a file named memdb
    private static string MemoryConnectionString => "Data Source=file:memdb?mode=memory&cache=shared";

    /// <summary>
    /// Every open connection kept here holds its shared-cache in-memory database alive; SQLite
    /// drops such a database once its last connection closes, so nothing here ever closes or
    /// removes them.
    /// </summary>
    private static ConcurrentDictionary<string, SqliteConnection> SqliteConnections = new ConcurrentDictionary<string, SqliteConnection>();
    private static void InitializeInMemorySqlite(string connectionString)
    {
        // GetOrAdd may run the factory more than once under contention, but only one connection is
        // stored per connection string.
        SqliteConnections.GetOrAdd(connectionString, (n) =>
        {
            var dbconnection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
            dbconnection.Open();
            return dbconnection;
        });
    }

    private static SqliteConnection CreateSqliteConnection(string connectionString)
    {
        var dbconnection = new SqliteConnection(connectionString);
        // The collation is registered on every transition to Open, since a custom collation lives
        // only as long as the native connection and EF Core may close and reopen it.
        dbconnection.StateChange += (s, e) =>
        {
            var cn = (SqliteConnection)s;
            if (e.CurrentState == ConnectionState.Open)
            {
                // Case-insensitive comparison to match the COLLATE NOCASE column types produced by
                // AllTextColumnsCollateNoCase.
                cn.CreateCollation("NOCASE", (x, y) => string.Compare(x, y, true));
            }
        };

        return dbconnection;
    }

    //this method is there because this project
    //is set up to use BOTH, SqlServer and Sqlite
    //but SqlServer does not have InMemory 
    //we want to be able to run tests on DbContext
    //WITHOUT an actual database server
    //so..SqLite INMEMORY comes in handy
    //also the original code used the file::memory:
    //as an Sqlite connection string
    //but, it turns out to be a randomly generated filename
    //which does NOT work as a shared cache database
    public static DbContextOptionsBuilder UseSqLiteInMemory(this DbContextOptionsBuilder builder, ILoggerFactory loggerFactory, DatabaseOptions options)
    {
        var connectionString = options.ExpandConnectionString();
        // The keep-alive connection must be opened before EF Core's connection, so the shared
        // database exists independently of it.
        InitializeInMemorySqlite(connectionString);

        // if we don't use CreateSqlConnection here,
        // then EFContext's SqLite collation hack will fail
        var connection = CreateSqliteConnection(connectionString);

        builder.UseSqlite(connection, sqlite =>
        {
            if (options.EnableGeography)
                sqlite.UseNetTopologySuite();
        });

        if (options.EnableSensitiveDataLogging)
        {
            builder.EnableDetailedErrors().EnableSensitiveDataLogging();
        }

        if (loggerFactory != null)
        {
            builder.UseLoggerFactory(loggerFactory);
        }

        return builder;
    }
    
    public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder builder, ILoggerFactory loggerFactory, DatabaseOptions options)
    {
        var connectionString = options.ExpandConnectionString();
        var migrationTable = options.ExpandMigrationTable();

        // With no connection string the builder is returned unchanged, with no provider
        // configured.
        if (string.IsNullOrEmpty(connectionString)) return builder;

        builder.UseSqlServer(connectionString, sql=>
        {
            if (!string.IsNullOrEmpty(migrationTable))
            {
                sql.MigrationsHistoryTable(migrationTable);
            }

            if (options.EnableGeography)
                sql.UseNetTopologySuite();

            //for waaay-too-slow tests
            sql.CommandTimeout(480);
        });



        if (options.EnableSensitiveDataLogging)
        {
            builder.EnableDetailedErrors().EnableSensitiveDataLogging();
        }

        if (loggerFactory != null)
        {
            builder.UseLoggerFactory(loggerFactory);
        }

        return builder;
    }
}
