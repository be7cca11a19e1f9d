/*
 * Runs SQL scripts and administrative commands against SQL Server through
 * Microsoft.Data.SqlClient, using the connection string and optional per-command timeout held by
 * each instance. Every runner passes its script through SqlSplitter and runs each trimmed,
 * non-empty piece in order on one new connection. The runners differ in how they do this: plainly
 * (Execute), inside one transaction (ExecuteWithinTransaction), or keeping the first column of the
 * first row (GetResult, CallProcedure). The catalog, backup, login, migration-version and Service
 * Broker helpers fill one of the query templates with escaped names and hand it to those runners.
 * Most public operations come as a synchronous and an asynchronous pair, with the asynchronous one
 * taking a CancellationToken.
 */
using System;
using System.Data.Common;

using Microsoft.Data.SqlClient;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Sql
{
    public class SqlTools
    {
        /// <summary>
        /// Given to every new connection; its InitialCatalog also supplies the catalog name used by
        /// the catalog, backup and broker helpers.
        /// </summary>
        private readonly string ConnectionString;
        /// <summary>
        /// Per-command timeout; it is turned into whole seconds each time a command is built, and
        /// null turns into 0.
        /// </summary>
        private readonly TimeSpan? Timeout;
        
        /// <summary>
        /// {0} takes the catalog name escaped as a literal. A match returns one row, which
        /// GetResult hands back as 1; no match gives no row and so null.
        /// </summary>
        private const String CheckIfCatalogExistsQuery = "SELECT 1 FROM sys.databases WHERE name = N'{0}'";
        /// <summary>
        /// {0} is the literal-escaped name for the lookup and {1} the bracket-escaped identifier.
        /// SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other sessions first,
        /// because DROP DATABASE fails while the database is in use.
        /// </summary>
        private const String DropCatalogIfExistsQuery = @"IF EXISTS(SELECT 1 FROM master.sys.databases WHERE  Name = N'{0}')
            BEGIN
                ALTER DATABASE [{1}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
                DROP DATABASE [{1}]
            END";
        /// <summary>
        /// Same placeholder pairing as the drop query: {0} literal, {1} identifier. An existing
        /// catalog leaves the batch doing nothing.
        /// </summary>
        private const String CreateCatalogIfNotExistsQuery = @"IF NOT EXISTS(SELECT name FROM sys.databases WHERE name = N'{0}') BEGIN CREATE DATABASE [{1}] END";
        /// <summary>
        /// {2} is the file name from GetBackupFileName, escaped as a literal. The backup runs only
        /// when the catalog is listed in sys.databases.
        /// </summary>
        private const String BackupCatalogIfExistsQuery = @"IF EXISTS(SELECT name FROM sys.databases WHERE name = N'{0}') BEGIN BACKUP DATABASE [{1}] TO DISK = '{2}' END";

        /// <summary>
        /// {0} is the user name as a literal for the lookup and sp_addsrvrolemember, {1} the same
        /// name as a bracket identifier for CREATE LOGIN, and {2} the server role as a literal.
        /// Only the login creation is guarded by the existence check; the role membership call sits
        /// outside the IF block.
        /// </summary>
        private const String CreateWindowsLoginQuery = @"IF NOT EXISTS(SELECT name FROM master.sys.server_principals WHERE name = '{0}')
            BEGIN
                CREATE LOGIN[{1}] FROM WINDOWS
            END
            GO
            exec sp_addsrvrolemember '{0}', '{2}';
            GO";

        /// <summary>
        /// Yields bigint -1 when table dbo.VersionInfo does not exist, otherwise the highest
        /// Version. An existing but empty table returns no row, which the callers also map to -1.
        /// </summary>
        private const String GetFluentMigrationVersionQuery = @"IF NOT EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[VersionInfo]') AND type in (N'U'))
            SELECT CONVERT( bigint, -1 ) 
            ELSE SELECT TOP 1 Version FROM VersionInfo ORDER BY Version DESC";

        /// <summary>
        /// History table used by GetEntityFrameworkMigrationVersion when it is given null.
        /// </summary>
        public const String DefaultMigrationsHistoryTable = "__EFMigrationsHistory";
        /// <summary>
        /// {0} sits inside both an N'...' literal and brackets in OBJECT_ID, so callers escape it
        /// both ways; {1} is the bracket identifier for the SELECT. A missing table yields an empty
        /// string, otherwise the greatest MigrationId in the column's sort order.
        /// </summary>
        private const String GetEntityFrameworkMigrationVersionQuery = @"IF NOT EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{0}]') AND type in (N'U')) 
                SELECT '' ELSE SELECT TOP 1 MigrationId FROM [{1}] ORDER BY [MigrationId] DESC";

        /// <summary>
        /// Default timeout of ten minutes, which becomes 600 seconds on each command.
        /// </summary>
        public SqlTools(String connectionString) : this(connectionString, TimeSpan.FromMinutes(10))
        { }

        /// <summary>
        /// ALTER DATABASE CURRENT acts on whatever database the connection is in, so these queries
        /// run without ignoreCatalog. ROLLBACK IMMEDIATE ends other sessions' open transactions so
        /// the option can be changed.
        /// </summary>
        private string EnableServiceBrokerQuery = "ALTER DATABASE CURRENT SET ENABLE_BROKER WITH ROLLBACK IMMEDIATE";
        private string DisableServiceBrokerQuery = "ALTER DATABASE CURRENT SET DISABLE_BROKER WITH ROLLBACK IMMEDIATE";
        private string CreateNewServiceBrokerQuery = "ALTER DATABASE CURRENT SET NEW_BROKER WITH ROLLBACK IMMEDIATE";
        /// <summary>
        /// The doubled braces in this interpolated string leave a literal {0}, which String.Format
        /// later fills with the catalog name. If no row matches, the subquery is NULL, the
        /// comparison is unknown and the block is skipped. Otherwise NEW_BROKER runs before
        /// ENABLE_BROKER.
        /// </summary>
        private string RecreateServiceBrokerIfNotEnabledQuery = $"IF (SELECT is_broker_enabled FROM sys.databases WHERE name = '{{0}}') <> 1\r\n" +
                                                                $"BEGIN\r\n" +
                                                                $"    ALTER DATABASE CURRENT SET NEW_BROKER WITH ROLLBACK IMMEDIATE\r\n" +
                                                                $"    ALTER DATABASE CURRENT SET ENABLE_BROKER WITH ROLLBACK IMMEDIATE\r\n" +
                                                                $"END\r\n";

        /// <summary>
        /// A null timeout gives commands a CommandTimeout of 0, which SqlClient treats as no limit.
        /// Both values are stored as given.
        /// </summary>
        public SqlTools(String connectionString, TimeSpan? timeout)
        {
            this.ConnectionString = connectionString;
            this.Timeout = timeout;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal: O'Brien becomes
        /// O''Brien. Null stays null, and String.Format renders a null argument as an empty string.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets so the value can sit inside [...]: a]b becomes a]]b. Other
        /// characters, including opening brackets, are left as they are.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }

        /// <summary>
        /// A one-argument call binds here rather than to the overload with the optional flag,
        /// because C# prefers the candidate that needs no default filled in.
        /// </summary>
        public int Execute(String sql)
        {
            return Execute(sql, false);
        }
        
        /// <summary>
        /// Returns the ExecuteNonQuery count of the last non-empty piece, or 0 when the script
        /// yields no pieces. Earlier counts are discarded. There is no transaction, so a failing
        /// piece leaves the pieces before it applied.
        /// </summary>
        public int Execute(String sql, bool ignoreCatalog = false)
        {
            var connectionString = ConnectionString;
            // Clearing InitialCatalog makes the server open the login's default database.
            // Server-level work needs this when the named catalog may not exist yet or is about to
            // be dropped.
            if (ignoreCatalog)
            {
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                };
                connectionString = builder.ConnectionString;
            }

            // SqlSplitter decides where pieces end. Each piece is trimmed, blank pieces are
            // skipped, and the rest run in order on this one connection.
            SqlSplitter sqlSplitter = new SqlSplitter();
            IEnumerable<String> commands = sqlSplitter.SplitCommands(sql);
            int result = 0;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) connection.Open();
                foreach (String commandText in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = commandText;
                        // Fractions are truncated, so 90.7 seconds becomes 90. Null becomes 0, and
                        // Math.Max turns a negative span into 0 as well.
                        command.CommandTimeout = Math.Max(0, (int)(Timeout?.TotalSeconds ?? 0));
                        result = command.ExecuteNonQuery();
                    }
                }
                // Closing here is explicit; leaving the using block would dispose and close the
                // connection anyway.
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return result;
        }
        
        /// <summary>
        /// Forwards to the flagged overload with ignoreCatalog false, keeping the token.
        /// </summary>
        public Task<int> ExecuteAsync(String sql, CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(sql, false, cancellationToken);
        }
        
        /// <summary>
        /// Same flow as Execute. The token reaches the open and every command, so cancelling stops
        /// the script before the remaining pieces, while earlier pieces stay applied.
        /// </summary>
        public async Task<int> ExecuteAsync(String sql, bool ignoreCatalog = false, CancellationToken cancellationToken = default)
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                };
                connectionString = builder.ConnectionString;
            }

            SqlSplitter sqlSplitter = new SqlSplitter();
            IEnumerable<String> commands = sqlSplitter.SplitCommands(sql);
            int result = 0;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed)
                    await connection.OpenAsync(cancellationToken);
                foreach (String commandText in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = commandText;
                        command.CommandTimeout = Math.Max(0, (int)(Timeout?.TotalSeconds ?? 0));
                        result = await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return result;
        }

        public int ExecuteWithinTransaction(String sql)
        {
            return ExecuteWithinTransaction(sql, false);
        }

        /// <summary>
        /// All pieces share one transaction that is committed only after the last one succeeds. If
        /// any piece throws, Commit is skipped and disposing the transaction rolls it back, so the
        /// script lands all or nothing for statements that can be rolled back. Returns the last
        /// piece's count.
        /// </summary>
        public int ExecuteWithinTransaction(String sql, bool ignoreCatalog = false)
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                };
                connectionString = builder.ConnectionString;
            }

            SqlSplitter sqlSplitter = new SqlSplitter();
            IEnumerable<String> commands = sqlSplitter.SplitCommands(sql);
            int result = 0;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (String commandText in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (SqlCommand command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = commandText;
                            command.CommandTimeout = Math.Max(0, (int)(Timeout?.TotalSeconds ?? 0));
                            // Each command has to be enlisted explicitly; SqlClient rejects a
                            // command without Transaction set on a connection that has a pending
                            // local transaction.
                            command.Transaction = transaction;
                            result = command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Forwards to the flagged overload with ignoreCatalog false.
        /// </summary>
        public Task<int> ExecuteWithinTransactionAsync(String sql, CancellationToken cancellationToken = default)
        {
            return ExecuteWithinTransactionAsync(sql, false, cancellationToken);
        }

        /// <summary>
        /// Asynchronous form of ExecuteWithinTransaction: one transaction, committed after the last
        /// awaited piece, and rolled back on dispose when a piece throws or is cancelled.
        /// </summary>
        public async Task<int> ExecuteWithinTransactionAsync(String sql, bool ignoreCatalog = false, CancellationToken cancellationToken = default)
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                };
                connectionString = builder.ConnectionString;
            }

            SqlSplitter sqlSplitter = new SqlSplitter();
            IEnumerable<String> commands = sqlSplitter.SplitCommands(sql);
            int result = 0;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed)
                    await connection.OpenAsync(cancellationToken);
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (String commandText in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (SqlCommand command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = commandText;
                            command.CommandTimeout = Math.Max(0, (int)(Timeout?.TotalSeconds ?? 0));
                            command.Transaction = transaction;
                            result = await command.ExecuteNonQueryAsync(cancellationToken);
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Runs the pieces in one transaction and keeps reader[0] of the first row of each piece. A
        /// later piece that returns a row overwrites the value, while one that returns none keeps
        /// it. For example, "SELECT 1" followed by an UPDATE returns 1. The result is null when no
        /// piece yields a row, and a SQL NULL comes back as DBNull.Value, not null.
        /// </summary>
        public Object GetResult(String sql, bool ignoreCatalog = false)
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                };
                connectionString = builder.ConnectionString;
            }

            Object result = null;
            SqlSplitter sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (String commandText in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (SqlCommand command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = commandText;
                            command.CommandTimeout = Math.Max(0, (int)(Timeout?.TotalSeconds ?? 0));
                            command.Transaction = transaction;
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                // Only the first row is read. The reader is disposed before the
                                // next piece, because without MARS a connection cannot run another
                                // command while a reader is open.
                                if (reader.Read())
                                {
                                    result = reader[0];
                                }
                            }
                        }
                    }
                    // Committing keeps any changes the pieces made; a throw before this point
                    // leaves the transaction to roll back on dispose.
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Asynchronous form of GetResult, with the same overwrite rule and the same null and
        /// DBNull outcomes.
        /// </summary>
        public async Task<Object> GetResultAsync(String sql, bool ignoreCatalog = false, CancellationToken cancellationToken = default)
        {
            var connectionString = ConnectionString;
            if (ignoreCatalog)
            {
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = ""
                };
                connectionString = builder.ConnectionString;
            }

            Object result = null;
            SqlSplitter sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed)
                    await connection.OpenAsync(cancellationToken);
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (String commandText in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (SqlCommand command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = commandText;
                            command.CommandTimeout = Math.Max(0, (int)(Timeout?.TotalSeconds ?? 0));
                            command.Transaction = transaction;
                            using (SqlDataReader reader = await command.ExecuteReaderAsync())
                            {
                                if (await reader.ReadAsync())
                                {
                                    result = reader[0];
                                }
                            }
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Same as GetResult, but it always connects to the catalog in the connection string.
        /// Because the command type is Text, the sql must be a complete statement such as an EXEC
        /// call.
        /// </summary>
        public Object CallProcedure(String sql)
        {
            Object result = null;
            SqlSplitter sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (String commandText in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (SqlCommand command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = commandText;
                            command.CommandTimeout = Math.Max(0, (int)(Timeout?.TotalSeconds ?? 0));
                            command.Transaction = transaction;
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    result = reader[0];
                                }
                            }
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Asynchronous form of CallProcedure, keeping reader[0] of the first row of the last piece
        /// that returns a row.
        /// </summary>
        public async Task<Object> CallProcedureAsync(String sql, CancellationToken cancellationToken = default)
        {
            Object result = null;
            SqlSplitter sqlSplitter = new SqlSplitter();
            IEnumerable<string> commands = sqlSplitter.SplitCommands(sql);
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                if (connection.State == System.Data.ConnectionState.Closed)
                    await connection.OpenAsync(cancellationToken);
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (String commandText in commands.Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)))
                    {
                        using (SqlCommand command = connection.CreateCommand())
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = commandText;
                            command.CommandTimeout = Math.Max(0, (int)(Timeout?.TotalSeconds ?? 0));
                            command.Transaction = transaction;
                            using (SqlDataReader reader = await command.ExecuteReaderAsync())
                            {
                                if (await reader.ReadAsync())
                                {
                                    result = reader[0];
                                }
                            }
                        }
                    }
                    transaction.Commit();
                }
                if (connection.State != System.Data.ConnectionState.Closed) connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Connects without a catalog, since the catalog being checked may not exist. Returns true
        /// exactly when sys.databases has a row for the configured name.
        /// </summary>
        public bool CheckIfCatalogExists()
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;

            return GetResult(string.Format(CheckIfCatalogExistsQuery, EscapeLiteral(catalog)), true) != null;
        }

        /// <summary>
        /// Asynchronous form of CheckIfCatalogExists, with the same server-level connection.
        /// </summary>
        public async Task<bool> CheckIfCatalogExistsAsync(CancellationToken cancellationToken = default)
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;

            return (await GetResultAsync(string.Format(CheckIfCatalogExistsQuery, EscapeLiteral(catalog)), true, cancellationToken)) != null;
        }

        /// <summary>
        /// A null or empty argument falls back to the configured catalog; any other name drops that
        /// catalog instead. Because of ignoreCatalog, this connection is not itself using the
        /// database it drops.
        /// </summary>
        public void DropCatalogIfExists(string catalog = null)
        {
            if (string.IsNullOrEmpty(catalog))
            {
                catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            }
            var query = String.Format(DropCatalogIfExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog));
            Execute(query, true);
        }

        /// <summary>
        /// The name lookup and query formatting happen synchronously; the task from ExecuteAsync is
        /// returned directly without awaiting.
        /// </summary>
        public Task DropCatalogIfExistsAsync(string catalog = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(catalog))
            {
                catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            }
            var query = String.Format(DropCatalogIfExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog));
            return ExecuteAsync(query, true, cancellationToken);
        }

        /// <summary>
        /// Creates the catalog named in the connection string, over a connection that does not
        /// require it to exist.
        /// </summary>
        public void CreateCatalogIfNotExists()
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var query = String.Format(CreateCatalogIfNotExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog));
            Execute(query, true);
        }

        public Task CreateCatalogIfNotExistsAsync(CancellationToken cancellationToken = default)
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var query = String.Format(CreateCatalogIfNotExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog));
            return ExecuteAsync(query, true, cancellationToken);
        }

        private string GetBackupFileName(string name, string catalog)
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            var backupFileName = $"{catalog}_{DateTime.Now:yyyyMMddHHmmss}";

            if (!(name is null))
            {
                backupFileName += $"_{name}";
            }

            backupFileName += $"_v{version}";

            backupFileName += $"_{System.Guid.NewGuid().ToCompactString()}.bak";

            return backupFileName;
        }

        /// <summary>
        /// Backs up the configured catalog only if it exists. The whole file name is
        /// literal-escaped for the TO DISK clause.
        /// </summary>
        public void BackupCatalogIfExists(string name = null)
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var query = string.Format(BackupCatalogIfExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog), EscapeLiteral(GetBackupFileName(name, catalog)));
            Execute(query, true);
        }

        public Task BackupCatalogIfExistsAsync(string name = null, CancellationToken cancellationToken = default)
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var query = String.Format(BackupCatalogIfExistsQuery, EscapeLiteral(catalog), EscapeIdentifier(catalog), EscapeLiteral(GetBackupFileName(name, catalog)));
            return ExecuteAsync(query, true, cancellationToken);
        }

        /// <summary>
        /// Runs with ignoreCatalog, since logins and server roles are server-level objects.
        /// </summary>
        public void CreateWindowsLogin(string username, string role)
        {
            var query = String.Format(CreateWindowsLoginQuery, EscapeLiteral(username), EscapeIdentifier(username), EscapeLiteral(role));
            Execute(query, true);
        }

        /// <summary>
        /// Asynchronous form of CreateWindowsLogin, awaiting the same server-level script.
        /// </summary>
        public async Task CreateWindowsLoginAsync(string username, string role, CancellationToken cancellationToken = default)
        {
            var query = String.Format(CreateWindowsLoginQuery, EscapeLiteral(username), EscapeIdentifier(username), EscapeLiteral(role));
            await ExecuteAsync(query, true, cancellationToken);
        }

        /// <summary>
        /// Runs inside the configured catalog. It returns -1 either from the query itself, when the
        /// table is missing, or from a null result, when the table has no rows. The unboxing cast
        /// expects an Int64 value, which matches the query's CONVERT to bigint.
        /// </summary>
        public long GetFluentMigrationVersion()
        {
            var result = GetResult(GetFluentMigrationVersionQuery);
            return result == null ? -1L : (long)result;
        }

        /// <summary>
        /// Asynchronous form of GetFluentMigrationVersion, with the same -1 rules.
        /// </summary>
        public async Task<long> GetFluentMigrationVersionAsync(CancellationToken cancellationToken = default)
        {
            var result = await GetResultAsync(GetFluentMigrationVersionQuery, false, cancellationToken);
            return result == null ? -1L : (long)result;
        }
        /// <summary>
        /// For a table named My]Hist, the identifier form is My]]Hist, and that has no quotes for
        /// the literal escape to double. Returns an empty string when the table is missing or
        /// empty; a non-null result is cast to String.
        /// </summary>
        public String GetEntityFrameworkMigrationVersion(string migrations = null)
        {
            if (migrations == null)
            {
                migrations = DefaultMigrationsHistoryTable;
            }

            var query = String.Format(GetEntityFrameworkMigrationVersionQuery, EscapeLiteral(EscapeIdentifier(migrations)), EscapeIdentifier(migrations));
            var result = GetResult(query);

            return result == null ? "" : (String)result;
        }

        /// <summary>
        /// Asynchronous form of GetEntityFrameworkMigrationVersion, with the same default table and
        /// empty-string outcomes.
        /// </summary>
        public async Task<String> GetEntityFrameworkMigrationVersionAsync(string migrations = null, CancellationToken cancellationToken = default)
        {
            if (migrations == null)
            {
                migrations = DefaultMigrationsHistoryTable;
            }

            var query = String.Format(GetEntityFrameworkMigrationVersionQuery, EscapeLiteral(EscapeIdentifier(migrations)), EscapeIdentifier(migrations));
            var result = await GetResultAsync(query, false, cancellationToken);

            return result == null ? "" : (String)result;
        }

        /// <summary>
        /// Runs in the configured catalog, because the query targets CURRENT.
        /// </summary>
        public void EnableServiceBroker()
        {
            Execute(EnableServiceBrokerQuery, false);
        }

        public Task EnableServiceBrokerAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(EnableServiceBrokerQuery, false, cancellationToken);
        }

        /// <summary>
        /// Also runs in the configured catalog, for the same reason as EnableServiceBroker.
        /// </summary>
        public void DisableServiceBroker()
        {
            Execute(DisableServiceBrokerQuery, false);
        }

        public Task DisableServiceBrokerAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(DisableServiceBrokerQuery, false, cancellationToken);
        }

        /// <summary>
        /// Sets NEW_BROKER on the configured catalog.
        /// </summary>
        public void CreateNewServiceBroker()
        {
            Execute(CreateNewServiceBrokerQuery, false);
        }

        public Task CreateNewServiceBrokerAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(CreateNewServiceBrokerQuery, false, cancellationToken);
        }

        /// <summary>
        /// The sys.databases lookup uses the configured catalog name, while the ALTER statements
        /// act on CURRENT. Both refer to the same database because this query runs without
        /// ignoreCatalog.
        /// </summary>
        public void RecreateServiceBrokerIfNotEnabled()
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var query = String.Format(RecreateServiceBrokerIfNotEnabledQuery, EscapeLiteral(catalog));
            Execute(query, false);
        }

        public Task RecreateServiceBrokerIfNotEnabledAsync(CancellationToken cancellationToken = default)
        {
            var catalog = new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
            var query = String.Format(RecreateServiceBrokerIfNotEnabledQuery, EscapeLiteral(catalog));
            return ExecuteAsync(query, false, cancellationToken);
        }

        /// <summary>
        /// DB_ID() reports the id of the database the connection opened, which is the configured
        /// catalog, and the boxed value is returned as text.
        /// </summary>
        public string GetDatabaseId()
        {
            return GetResult("SELECT DB_ID()").ToString();
        }

        /// <summary>
        /// Asynchronous form of GetDatabaseId.
        /// </summary>
        public async Task<string> GetDatabaseIdAsync(CancellationToken cancellationToken = default)
        {
            return (await GetResultAsync("SELECT DB_ID()", false, cancellationToken)).ToString();
        }

        /// <summary>
        /// Opens a connection to the configured catalog, begins a transaction, and runs two batches
        /// in order on it: one creates table type dbo.IntIntSet and the next declares a variable of
        /// that type. The transaction is rolled back at the end, so the type is not kept.
        /// </summary>
        public async Task ForceDeadlockAsync(CancellationToken cancellationToken)
        {
            String[] queries = new String[]
            {
                "CREATE TYPE dbo.IntIntSet AS TABLE(Value0 Int NOT NULL, Value1 Int NOT NULL)",
                "declare @myPK dbo.IntIntSet;",
            };
            await using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                await connection.OpenAsync(cancellationToken);
                await using (DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken))
                {
                    foreach (String query in queries)
                    {
                        await using (DbCommand command = connection.CreateCommand())
                        {
                            command.Connection = connection;
                            command.Transaction = transaction;
                            command.CommandType = System.Data.CommandType.Text;
                            // CommandTimeout is measured in seconds.
                            command.CommandTimeout = 120000;
                            command.CommandText = query;
                            await using (DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
                            {
                                // Every row of every result set is read, because SqlClient raises
                                // errors from later parts of a batch only as the reader advances
                                // past them.
                                if (reader.HasRows)
                                {
                                    while (await reader.ReadAsync(cancellationToken))
                                    {
                                        // ReSharper disable once EmptyStatement
                                        ;
                                    }
                                }

                                while (await reader.NextResultAsync(cancellationToken))
                                {
                                    if (reader.HasRows)
                                    {
                                        while (await reader.ReadAsync(cancellationToken))
                                        {
                                            // ReSharper disable once EmptyStatement
                                            ;
                                        }
                                    }
                                }
                                await reader.CloseAsync();
                            }
                        }
                    }
                    // Rolling back undoes the CREATE TYPE. The connection is closed explicitly,
                    // though await using would also dispose it.
                    await transaction.RollbackAsync(cancellationToken);
                    await connection.CloseAsync();
                }
            }
        }
    }
}
