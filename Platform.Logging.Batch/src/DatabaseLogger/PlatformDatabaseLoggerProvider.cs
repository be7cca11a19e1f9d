/*
 * Writes batched log messages as rows in a SQL Server table and trims old rows by age or by row
 * count. OnConfigurationChanged reads the connection string, SQL commands and server name from the
 * provider options, uses built-in defaults where a value is empty, and drops the cached
 * connection. WriteMessagesAsync and CleanupLoggingAsync then share that one connection, creating
 * and opening it on first use. Errors in all three are written to the simple file logger instead
 * of being thrown, except a cancelled cleanup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.Simple;

namespace Platform.Logging.DatabaseLogger {

    [ProviderAlias("Database")]
    public class PlatformDatabaseLoggerProvider : PlatformBatchLoggerProvider<PlatformDatabaseLoggerOptions> {

        /// <summary>
        /// Read once in the constructor, so every row this process writes carries the same process
        /// id.
        /// </summary>
        private string _ProcessId;
        private string _ServerName;
        private string _SqlInsertCommand;
        private string _SqlDeleteInDaysCommand;
        private string _SqlDeleteInRowsCommand;
        private string _SqlConnectionString;
        /// <summary>
        /// Shared by inserts and cleanup; null means the next call builds a new connection from
        /// _SqlConnectionString.
        /// </summary>
        private SqlConnection _SqlConnection;

        public PlatformDatabaseLoggerProvider(IConfiguration configuration, PlatformBatchLoggerFlushService flushService) : base(configuration, flushService) {
            _ProcessId = Process.GetCurrentProcess().Id.ToString();
        }

        protected override string SectionName => "Database";

        internal override PlatformBatchLogger<PlatformDatabaseLoggerOptions> CreateLoggerImplementation(string categoryName) {
            return new PlatformDatabaseLogger(this, categoryName);
        }

        protected override void OnConfigurationChanged() {
            base.OnConfigurationChanged();
            try {
                _SqlConnectionString = ProviderOptions.ConnectionString;
                if (String.IsNullOrEmpty(_SqlConnectionString)) {
                    // Default target is the local default instance, database Logging, using
                    // Windows authentication.
                    _SqlConnectionString = @"Data Source=.;Initial Catalog=Logging;Integrated Security=true";
                }
                _SqlInsertCommand = ProviderOptions.InsertCommand;
                if (String.IsNullOrEmpty(_SqlInsertCommand)) {
                    _SqlInsertCommand = "INSERT INTO Loggings( [ServerName], [LoggingDate], [ProcessId], [ThreadId], [Category], [Level], [EventId], [EventName], [Message], [Exception] ) VALUES( @servername, @date, @processid, @threadid, @category, @level, @eventid, @eventname, @message, @exception )";
                }
                _SqlDeleteInDaysCommand = ProviderOptions.DeleteInDaysCommand;
                if (String.IsNullOrEmpty(_SqlDeleteInDaysCommand)) {
                    _SqlDeleteInDaysCommand = "DELETE FROM Loggings WHERE [LoggingDate] < @date;";
                }
                _SqlDeleteInRowsCommand = ProviderOptions.DeleteInRowsCommand;
                if (String.IsNullOrEmpty(_SqlDeleteInRowsCommand)) {
                    // OFFSET skips the newest @keep rows by LoggingDate and the CTE deletes
                    // everything after them. For example, with @keep = 1000 and 1500 rows, the 500
                    // oldest are removed.
                    _SqlDeleteInRowsCommand = "WITH goners AS (SELECT [LoggingDate] FROM [Loggings] ORDER BY [LoggingDate] DESC OFFSET @keep ROWS) DELETE FROM goners;";
                }
                if (String.IsNullOrEmpty(ProviderOptions.ServerName)) {
                    _ServerName = System.Environment.MachineName;
                } else {
                    _ServerName = ProviderOptions.ServerName;
                }
                // Clearing the connection makes the next write or cleanup open a new one, so a
                // changed connection string takes effect.
                _SqlConnection = null;
            } catch (Exception exception) {
                // Fields assigned before the exception keep their new values, and the rest keep
                // their previous ones.
                SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to read setting: {1}", SectionName, exception.Message);
            }
        }

        protected override async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages) {
            try {
                // Stays empty only until a configuration pass has assigned it, so writes are
                // silently dropped until then.
                if (String.IsNullOrEmpty(_SqlConnectionString)) {
                    return;
                }
                if (_SqlConnection == null) {
                    _SqlConnection = new SqlConnection(_SqlConnectionString);
                }
                if (_SqlConnection.State != ConnectionState.Open) {
                    await _SqlConnection.OpenAsync();
                }
                // One INSERT round trip per message. Because the catch wraps the whole loop, a
                // failing insert also drops the remaining messages of the batch.
                foreach (PlatformBatchLoggerMessage message in messages) {
                    using (SqlCommand command = _SqlConnection.CreateCommand()) {
                        command.CommandTimeout = 240;
                        command.CommandType = CommandType.Text;
                        command.CommandText = _SqlInsertCommand;
                        command.Parameters.Add(new SqlParameter("@servername", _ServerName));
                        command.Parameters.Add(new SqlParameter("@date", message.Timestamp));
                        command.Parameters.Add(new SqlParameter("@processid", _ProcessId));
                        command.Parameters.Add(new SqlParameter("@threadid", message.ThreadId));
                        command.Parameters.Add(new SqlParameter("@category", message.Category));
                        // The LogLevel enum is stored as its integer value.
                        command.Parameters.Add(new SqlParameter("@level", (int)message.LogLevel));
                        command.Parameters.Add(new SqlParameter("@eventid", message.EventId.Id));
                        // A SqlParameter whose value is null is not sent at all, so DBNull is
                        // passed to store SQL NULL instead.
                        command.Parameters.Add(new SqlParameter("@eventname", (object)message.EventId.Name ?? DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@message", message.Message));
                        command.Parameters.Add(new SqlParameter("@exception", (object)message.Exception ?? DBNull.Value));
                        await command.ExecuteNonQueryAsync();
                    }
                }
            } catch (Exception exception) {
                SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to write messages: {1}", SectionName, exception.Message);
            }
        }

        protected override bool IsCleanupConfigured() {
            // Precedence is the provider setting, then the global logging setting, then 90 days. A
            // value of 0 disables age-based cleanup.
            int retentionDays = ProviderOptions.RetentionInDays ?? LoggingOptions.RetentionInDays ?? 90;
            int retentionSize = ProviderOptions.RowCountLimit ?? 0;
            // Cleanup is scheduled if either limit is nonzero.
            return retentionDays != 0 || retentionSize != 0;
        }

        protected override async Task CleanupLoggingAsync(System.Threading.CancellationToken cancellationToken) {
            try {
                if (String.IsNullOrEmpty(_SqlConnectionString)) {
                    return;
                }
                int retentionDays = ProviderOptions.RetentionInDays ?? LoggingOptions.RetentionInDays ?? 90;
                int retentionSize = ProviderOptions.RowCountLimit ?? 0;
                // Checked again here because the options may have changed since
                // IsCleanupConfigured ran.
                if (retentionDays == 0 && retentionSize == 0) {
                    return;
                }
                if (_SqlConnection == null) {
                    _SqlConnection = new SqlConnection(_SqlConnectionString);
                }
                if (_SqlConnection.State != ConnectionState.Open) {
                    await _SqlConnection.OpenAsync(cancellationToken);
                }
                // Negative values count as disabled, just like zero.
                if (retentionDays > 0) {
                    using (SqlCommand command = _SqlConnection.CreateCommand()) {
                        command.CommandTimeout = 240;
                        command.CommandType = CommandType.Text;
                        command.CommandText = _SqlDeleteInDaysCommand;
                        // Uses local time. For example, with 90 days, rows whose LoggingDate is
                        // more than 90 days before now are deleted.
                        command.Parameters.Add(new SqlParameter("@date", DateTime.Now - TimeSpan.FromDays(retentionDays)));
                        await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
                // Runs after the age-based delete, so it counts only the rows that survived it.
                if (retentionSize > 0) {
                    using (SqlCommand command = _SqlConnection.CreateCommand()) {
                        command.CommandTimeout = 240;
                        command.CommandType = CommandType.Text;
                        command.CommandText = _SqlDeleteInRowsCommand;
                        command.Parameters.Add(new SqlParameter("@keep", retentionSize));
                        await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
            } catch (Exception exception) {
                // A cancelled cleanup is rethrown as OperationCanceledException, and any other
                // failure is only logged.
                cancellationToken.ThrowIfCancellationRequested();
                SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to delete messages: {1}", SectionName, exception.Message);
            }
        }

    }
}
