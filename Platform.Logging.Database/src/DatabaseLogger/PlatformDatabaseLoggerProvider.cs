/*
 * Writes batched log messages as rows in a SQL Server table and prunes old rows.
 * OnConfigurationChanged turns the options into fields, filling built-in defaults for empty
 * settings, and drops the cached connection. WriteMessagesAsync and CleanupLoggingAsync then share
 * one lazily opened connection. The first runs one parameterized insert per message, built by
 * CreateInsertCommand, and the second deletes rows by age and by count. Failures in either are
 * written to SimpleLogger instead of being thrown, except that cancellation during cleanup
 * propagates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Platform.Logging.DatabaseLogger
{
    /// <summary>
    /// The alias lets logging configuration refer to this provider as "Database", the same text as
    /// SectionName.
    /// </summary>
    [ProviderAlias("Database")]
	public class PlatformDatabaseLoggerProvider : PlatformBatchLoggerProvider<PlatformDatabaseLoggerOptions>
    {
		private readonly String _ProcessId;
		/// <summary>
		/// These fields are filled by OnConfigurationChanged and read by the write and cleanup
		/// paths.
		/// </summary>
		private String? _ServerName;
		private String? _SqlInsertCommand;
		private String? _SqlDeleteInDaysCommand;
		private String? _SqlDeleteInRowsCommand;
		private String? _SqlConnectionString;
		private SqlConnection? _SqlConnection;

		public PlatformDatabaseLoggerProvider(IConfiguration configuration, Func<IPlatformBatchLoggerWriter>? writerFactory = null, IPlatformBatchLoggerWriter? writer = null) : base(configuration, writerFactory, writer)
		{
			_ProcessId = Process.GetCurrentProcess().Id.ToString();
		}
		
		/// <summary>
		/// Passing null as writerFactory means this provider gets neither a writer factory nor a
		/// writer.
		/// </summary>
		public PlatformDatabaseLoggerProvider(IConfiguration configuration) : this(configuration, null)
		{
		}
		
		protected override String SectionName => "Database";

		protected override PlatformBatchLogger<PlatformDatabaseLoggerOptions> CreateLoggerImplementation(String categoryName)
		{
			return new PlatformDatabaseLogger(this, categoryName);
		}

		protected override void OnConfigurationChanged()
		{
			base.OnConfigurationChanged();
			
			try
			{
				_SqlConnectionString = ProviderOptions?.ConnectionString;
				if(String.IsNullOrEmpty(_SqlConnectionString))
				{
					_SqlConnectionString = "Data Source=.;Initial Catalog=Logging;Integrated Security=true";
				}

				_SqlInsertCommand = ProviderOptions?.InsertCommand;
				if(String.IsNullOrEmpty(_SqlInsertCommand))
				{
					_SqlInsertCommand = "INSERT INTO Loggings( [ServerName], [LoggingDate], [ProcessId], [ThreadId], [Category], [Level], [EventId], [EventName], [Message], [Exception] ) VALUES( @servername, @date, @processid, @threadid, @category, @level, @eventid, @eventname, @message, @exception )";
				}

				_SqlDeleteInDaysCommand = ProviderOptions?.DeleteInDaysCommand;
				if(String.IsNullOrEmpty(_SqlDeleteInDaysCommand))
				{
					_SqlDeleteInDaysCommand = "DELETE FROM Loggings WHERE [LoggingDate] < @date;";
				}

				_SqlDeleteInRowsCommand = ProviderOptions?.DeleteInRowsCommand;
				if(String.IsNullOrEmpty(_SqlDeleteInRowsCommand))
				{
					_SqlDeleteInRowsCommand = "WITH goners AS (SELECT [LoggingDate] FROM [Loggings] ORDER BY [LoggingDate] DESC OFFSET @keep ROWS) DELETE FROM goners;";
				}

				// The server name comes from the ServerName option, or is "browser" when running
				// on WebAssembly, or otherwise is Environment.MachineName.
				if(!String.IsNullOrEmpty(ProviderOptions?.ServerName))
				{
					_ServerName = ProviderOptions?.ServerName;
				}
				else if(RuntimeInformation.OSArchitecture == Architecture.Wasm)
				{
					_ServerName = "browser";
				}
				else
				{
					_ServerName = Environment.MachineName;
				}

				_SqlConnection = null;
			}
			catch(Exception exception)
			{
				// Assignments stop at the exception, so the fields after the failing step keep
				// their previous values.
				SimpleLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to read setting: {1}", SectionName, exception.Message);
			}
		}
		
		protected override async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
		{
			try
			{
				// The connection is created lazily and shared by writes and cleanup, so a changed
				// configuration only takes effect after OnConfigurationChanged resets it.
				if(_SqlConnection == null)
				{
					_SqlConnection = new SqlConnection(_SqlConnectionString);
				}

				if(_SqlConnection.State != ConnectionState.Open)
				{
					await _SqlConnection.OpenAsync();
				}

				// Messages are inserted one command at a time, in enumeration order. If one fails,
				// the catch ends the loop: rows already inserted stay, and the rest of this batch
				// is not written.
				foreach(PlatformBatchLoggerMessage loggingMessage in messages)
				{
					using var command = CreateInsertCommand(_SqlConnection, loggingMessage);
					
					await command.ExecuteNonQueryAsync(cancellationToken);
				}
			}
			catch(Exception exception)
			{
				SimpleLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to write messages: {1}", SectionName, exception.Message);
			}
		}

		/// <summary>
		/// Builds an insert for one message using the SQL in _SqlInsertCommand. The parameter names
		/// are fixed, so a custom InsertCommand can refer only to these names. The caller owns the
		/// command and disposes it, and the timeout of 240 is in seconds.
		/// </summary>
		internal SqlCommand CreateInsertCommand(SqlConnection connection, PlatformBatchLoggerMessage loggingMessage)
		{
			var command = connection.CreateCommand();
			
			command.CommandTimeout = 240;
			command.CommandType = CommandType.Text;
			command.CommandText = _SqlInsertCommand;

			command.Parameters.Add(new SqlParameter("@servername", _ServerName));
			command.Parameters.Add(new SqlParameter("@date", loggingMessage.Timestamp));
			command.Parameters.Add(new SqlParameter("@processid", _ProcessId));
			command.Parameters.Add(new SqlParameter("@threadid", loggingMessage.ThreadId));
			command.Parameters.Add(new SqlParameter("@category", loggingMessage.Category));
			// The log level is stored as its integer value; for example, LogLevel.Warning is
			// stored as 3.
			command.Parameters.Add(new SqlParameter("@level", (Int32)loggingMessage.LogLevel));
			command.Parameters.Add(new SqlParameter("@eventid", loggingMessage.EventId));
			// A null value would count as a parameter not supplied, so missing values go as DBNull.
			command.Parameters.Add(new SqlParameter("@eventname", (Object?)loggingMessage.EventName ?? DBNull.Value));
			command.Parameters.Add(new SqlParameter("@message", loggingMessage.Message));
			// A message with no exception stores DBNull; otherwise the exception's ToText result
			// is stored, called with an empty string and null.
			command.Parameters.Add(new SqlParameter("@exception", (Object?)loggingMessage.Exception?.ToText("", null) ?? DBNull.Value));
			return command;
		}

		protected override Boolean GetIsEnabled()
		{
			if(!base.GetIsEnabled())
			{
				return false;
			}

			// Once OnConfigurationChanged has succeeded, this field is never empty because of the
			// default connection string. The check matters only before that method runs or when it
			// failed before assigning the field.
			if(String.IsNullOrEmpty(_SqlConnectionString))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Cleanup is needed only when logging is enabled and at least one limit is nonzero.
		/// RetentionInDays falls back from the provider options, to the general logging options, to
		/// 90. With nothing configured, rows older than 90 days are pruned. Setting the days to 0
		/// and leaving RowCountLimit unset turns cleanup off.
		/// </summary>
		protected override Boolean IsCleanupConfigured()
		{
			if(!GetIsEnabled())
			{
				return false;
			}

			Int32 retentionDays = ProviderOptions?.RetentionInDays ?? LoggingOptions?.RetentionInDays ?? 90;
			Int32 retentionSize = ProviderOptions?.RowCountLimit ?? 0;

			// Negative values pass this check, but CleanupLoggingAsync acts only on positive ones.
			if(retentionDays == 0 && retentionSize == 0)
			{
				return false;
			}

			return true;
		}

		protected override async Task CleanupLoggingAsync(CancellationToken cancellationToken)
		{
			try
			{
				// The limits are resolved the same way as in IsCleanupConfigured.
				Int32 retentionDays = ProviderOptions?.RetentionInDays ?? LoggingOptions?.RetentionInDays ?? 90;
				Int32 retentionSize = ProviderOptions?.RowCountLimit ?? 0;

				if(_SqlConnection == null)
				{
					_SqlConnection = new SqlConnection(_SqlConnectionString);
				}

				if(_SqlConnection.State != ConnectionState.Open)
				{
					await _SqlConnection.OpenAsync(cancellationToken);
				}

				if(retentionDays > 0)
				{
					using var command = _SqlConnection.CreateCommand();

					command.CommandTimeout = 240;
					command.CommandType = CommandType.Text;
					command.CommandText = _SqlDeleteInDaysCommand;
					
					// For example, with 90 days the default command deletes rows whose LoggingDate
					// is earlier than the local time now minus 90 days.
					command.Parameters.Add(new SqlParameter("@date", DateTime.Now - TimeSpan.FromDays(retentionDays)));
					
					await command.ExecuteNonQueryAsync(cancellationToken);
				}

				if(retentionSize > 0)
				{
					using var command = _SqlConnection.CreateCommand();

					command.CommandTimeout = 240;
					command.CommandType = CommandType.Text;
					command.CommandText = _SqlDeleteInRowsCommand;
					
					// For example, with the default command a @keep of 1000 keeps the 1000 newest
					// rows by LoggingDate, so a 1500-row table loses its 500 oldest rows.
					command.Parameters.Add(new SqlParameter("@keep", retentionSize));
					
					await command.ExecuteNonQueryAsync(cancellationToken);
				}
			}
			catch(Exception exception)
			{
				// This throws OperationCanceledException when cancellation was requested, so only
				// failures that are not cancellations are logged and swallowed.
				cancellationToken.ThrowIfCancellationRequested();
				SimpleLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to delete messages: {1}", SectionName, exception.Message);
			}
		}
    }
}
