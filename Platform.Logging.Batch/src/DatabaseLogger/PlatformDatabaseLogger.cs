/*
 * Logger for one category that routes entries to the database provider; all logging behavior comes
 * from the batch logger base class.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.EnumerableExtensions;

namespace Platform.Logging.DatabaseLogger
{
  public class PlatformDatabaseLogger : PlatformBatchLogger<PlatformDatabaseLoggerOptions>
  {
    public PlatformDatabaseLogger(PlatformDatabaseLoggerProvider provider, string categoryName) : base(provider, categoryName)
    {
    }
  }
}
