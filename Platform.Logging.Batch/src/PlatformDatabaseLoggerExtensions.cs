/*
 * Adds a database logger provider to the logging builder and reuses a flush service already
 * registered as an instance. If construction fails, the error goes to SimpleFileLogger and the
 * builder is still returned, so setup continues.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.DatabaseLogger;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace Platform.Logging
{
  public static class PlatformDatabaseLoggerExtensions
  {
    public static ILoggingBuilder AddPlatformDatabaseLogger(this ILoggingBuilder builder, IConfiguration configuration)
    {
      try
      {
        // Services registered by type or factory have no instance, so this yields null unless a
        // flush service was added as an object.
        var flushService = builder.Services.Select(s => s.ImplementationInstance).OfType<PlatformBatchLoggerFlushService>().FirstOrDefault();
        var provider = new PlatformDatabaseLoggerProvider(configuration, flushService);

        builder.AddProvider(provider);
      }
      catch (System.Exception exception)
      {
        SimpleFileLogger.WriteLine("Failed to add Database Logger: {0}", exception.Message);
      }

      return builder;
    }
  }
}
