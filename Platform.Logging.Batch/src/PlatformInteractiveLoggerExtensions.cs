/*
 * Adds an interactive logger provider to the logging builder and hands it the first flush service
 * registered as an instance, or null if none exists. Any exception goes to SimpleFileLogger, and
 * the builder is returned so further logging setup still runs.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.InteractiveLogger;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace Platform.Logging
{
  public static class PlatformInteractiveLoggerExtensions
  {
    public static ILoggingBuilder AddPlatformInteractiveLogger(this ILoggingBuilder builder, IConfiguration configuration)
    {
      try
      {
        var flushService = builder.Services.Select(s => s.ImplementationInstance).OfType<PlatformBatchLoggerFlushService>().FirstOrDefault();
        var provider = new PlatformInteractiveLoggerProvider(configuration, flushService);

        builder.AddProvider(provider);
      }
      catch (System.Exception exception)
      {
        SimpleFileLogger.WriteLine("Failed to add Platform Interactive Logger: {0}", exception.Message);
      }

      return builder;
    }
  }
}
