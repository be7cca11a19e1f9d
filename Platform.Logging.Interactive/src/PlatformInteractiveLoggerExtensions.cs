/*
 * Registers the interactive logger provider on a logging builder. If building or registering the
 * provider throws, the error goes to SimpleLogger and the builder is still returned, so
 * application startup continues without this logger.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Platform.Logging
{
    public static class PlatformInteractiveLoggerExtensions
    {
        public static ILoggingBuilder AddPlatformInteractiveLogger(
            this ILoggingBuilder builder,
            IConfiguration configuration)
        {
            try
            {
                var loggerProvider = new InteractiveLogger.PlatformInteractiveLoggerProvider(configuration);
                builder.AddPlatformBatchLoggerProvider(loggerProvider);
            }
            catch (System.Exception ex)
            {
                SimpleLogger.WriteLine(
                    "Failed to add Platform Interactive Logger: {0}",
                    ex.Message);
            }
            return builder;
        }
    }
}
