/*
 * Logger for one category backed by the file provider; all logging behavior comes from the batch
 * logger base class.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.EnumerableExtensions;

namespace Platform.Logging.FileLogger
{
  public class PlatformFileLogger : PlatformBatchLogger<PlatformFileLoggerOptions>
  {
    public PlatformFileLogger(PlatformFileLoggerProvider provider, string categoryName) : base(provider, categoryName)
    {
    }
  }
}
