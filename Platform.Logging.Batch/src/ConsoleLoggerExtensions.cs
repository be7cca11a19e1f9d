/*
 * Registers the console provider on a logging builder; any exception while creating or adding it
 * is reported through SimpleLogger and swallowed, so the builder is returned either way.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Platform.Logging;

public static class PlatformConsoleLoggerExtensions
{
    public static ILoggingBuilder AddPlatformConsoleLogger(this ILoggingBuilder builder, IConfiguration configuration)
    {
        try
        {
            builder.AddPlatformBatchLoggerProvider(new ConsoleLogger.PlatformConsoleLoggerProvider(configuration));
        }
        catch (Exception ex)
        {
            SimpleLogger.WriteLine("Failed to add Platform Console Logger: {0}", ex.Message);
        }

        return builder;
    }
}
