/*
 * Adds the Platform debug logger provider to a logging builder. Also offers an obsolete
 * ILogger.FlushAsync that flushes through a static flush service instead of through the logger it
 * is called on.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Platform.Logging;

public static class PlatformDebugLoggerExtensions
{
    public static ILoggingBuilder AddPlatformDebugLogger(this ILoggingBuilder builder, IConfiguration configuration)
    {
        try
        {
            // Only services registered as an instance are seen here; one registered by type or
            // factory has no ImplementationInstance and is skipped.
            var flushService = builder.Services.Select(s => s.ImplementationInstance).OfType<PlatformBatchLoggerFlushService>().FirstOrDefault();

            builder.AddProvider(new ConsoleLogger.PlatformDebugLoggerProvider(configuration, flushService!));
        }
        catch (Exception ex)
        {
            // A failure is written to the simple file log and the builder is returned unchanged,
            // so host setup continues.
            SimpleFileLogger.WriteLine("Failed to add Platform Debug Logger: {0}", ex.Message);
        }

        return builder;
    }
}

public static class ILoggerFlushExtensions
{
    internal static PlatformBatchLoggerFlushService? LastFlushService = null;

    [Obsolete("Use ILoggerFlush interface")]
    public static async Task FlushAsync(this ILogger logger, CancellationToken cancellationToken)
    {
        // The logger argument is not used; every call flushes LastFlushService.
        await ((ILoggerFlush)LastFlushService!).FlushAsync(cancellationToken);
    }
}
