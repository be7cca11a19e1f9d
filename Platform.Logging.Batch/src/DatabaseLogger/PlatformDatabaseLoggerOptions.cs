/*
 * Database logger settings on top of the shared batch options: a connection string, three command
 * texts, a server name and an optional row count limit.
 */
namespace Platform.Logging.DatabaseLogger
{
  public class PlatformDatabaseLoggerOptions : PlatformBatchLoggerOptions
  {
    public string ConnectionString { get; set; }
    public string InsertCommand { get; set; }
    public string DeleteInDaysCommand { get; set; }
    public string DeleteInRowsCommand { get; set; }
    public string ServerName { get; set; }
    public int? RowCountLimit { get; set; }
  }
}
