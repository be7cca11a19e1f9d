/*
 * Settings for the database logger; when a value is null or empty, the provider falls back to a
 * built-in value, and a null RowCountLimit turns off pruning by row count.
 */
using System;

namespace Platform.Logging.DatabaseLogger
{
	public class PlatformDatabaseLoggerOptions : PlatformBatchLoggerOptions
	{
		public String? ConnectionString { get; set; }
		public String? InsertCommand { get; set; }
		public String? DeleteInDaysCommand { get; set; }
		public String? DeleteInRowsCommand { get; set; }
		public String? ServerName { get; set; }
		public Int32? RowCountLimit { get; set; }
	}
}
