/*
 * Logger for one category backed by the HTTP provider; the batch logger base class supplies all of
 * its behavior.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.EnumerableExtensions;

namespace Platform.Logging.HttpLogger
{
  public class PlatformHttpLogger : PlatformBatchLogger<PlatformHttpLoggerOptions>
  {
    public PlatformHttpLogger(PlatformHttpLoggerProvider provider, string categoryName) : base(provider, categoryName)
    {
    }
  }
}
