/*
 * Describes where a configured context's data lives by checking the in-memory, SQLite and SQL
 * Server provider extensions in that order; the first one found decides the result, and any other
 * provider throws.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.InMemory.Infrastructure.Internal;
using System;

namespace Microsoft.EntityFrameworkCore;

public static class DbContextOptionsExtensions
{
    public static string GetConnectionInfo(this DbContextOptions options)
    {
        var inmem = options.FindExtension<InMemoryOptionsExtension>();
        if (inmem != null)
            return "Memory";

        var sqlite = options.FindExtension<Microsoft.EntityFrameworkCore.Sqlite.Infrastructure.Internal.SqliteOptionsExtension>();
        if (sqlite != null)
        {
            // A SQLite context configured with a connection object keeps its string on that
            // connection; otherwise the extension holds the string itself.
            var builder = new SqliteConnectionStringBuilder(sqlite.Connection?.ConnectionString ?? sqlite.ConnectionString);
            return builder.DataSource;
        }

        var sql = options.FindExtension<Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal.SqlServerOptionsExtension>();
        if (sql != null)
        {
            var builder = new SqlConnectionStringBuilder(sql.ConnectionString);
            // For example, Data Source=srv with Initial Catalog=app yields "srv;app".
            return builder.DataSource + ";" + builder.InitialCatalog;
        }

        throw new ApplicationException("Unsupported Data Provider");
    }
}
