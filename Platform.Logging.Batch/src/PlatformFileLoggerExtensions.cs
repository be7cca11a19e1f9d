/*
 * Adds a file logger provider to the logging builder and passes it the first flush service
 * registered as an instance, or null if there is none. Any failure is written to SimpleFileLogger,
 * and the builder is returned either way.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.FileLogger;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace Platform.Logging
{
  public static class PlatformFileLoggerExtensions
  {
    public static ILoggingBuilder AddPlatformFileLogger(this ILoggingBuilder builder, IConfiguration configuration)
    {
      try
      {
        var flushService = builder.Services.Select(s => s.ImplementationInstance).OfType<PlatformBatchLoggerFlushService>().FirstOrDefault();
        var provider = new PlatformFileLoggerProvider(configuration, flushService);

        builder.AddProvider(provider);
      }
      catch (System.Exception exception)
      {
        SimpleFileLogger.WriteLine("Failed to add Platform File Logger: {0}", exception.Message);
      }

      return builder;
    }
  }
}
