/*
 * Logger for one category backed by the interactive provider; the batch logger base class supplies
 * all of its behavior.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.EnumerableExtensions;

namespace Platform.Logging.InteractiveLogger
{
  public class PlatformInteractiveLogger : PlatformBatchLogger<PlatformInteractiveLoggerOptions>
  {
    public PlatformInteractiveLogger(PlatformInteractiveLoggerProvider provider, string categoryName) : base(provider, categoryName)
    {
    }
  }
}
