/*
 * Adds an HTTP logger provider to the logging builder and passes it the first flush service
 * registered as an object instance, or null otherwise. Failures are written to SimpleFileLogger,
 * and the builder is returned regardless.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.HttpLogger;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace Platform.Logging
{
  public static class PlatformHttpLoggerExtensions
  {
    public static ILoggingBuilder AddPlatformHttpLogger(this ILoggingBuilder builder, IConfiguration configuration)
    {
      try
      {
        var flushService = builder.Services.Select(s => s.ImplementationInstance).OfType<PlatformBatchLoggerFlushService>().FirstOrDefault();
        var provider = new PlatformHttpLoggerProvider(configuration, flushService);

        builder.AddProvider(provider);
      }
      catch (System.Exception exception)
      {
        SimpleFileLogger.WriteLine("Failed to add Platform Http Logger: {0}", exception.Message);
      }

      return builder;
    }
  }
}
