using Microsoft.Extensions.Logging;
using Platform.Logging.HttpLogger;
using System;

namespace Platform.Logging
{
    public static class PlatformHttpLoggerExtensions
    {
        /// <summary>
        /// Adds a platform http logger named 'Http' to the factory.
        /// </summary>
        /// <param name="builder">The <see cref="ILoggingBuilder" /> to use.</param>
        public static ILoggingBuilder AddPlatformHttpLogger(this ILoggingBuilder builder, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // Setup failures are caught and written to the fallback log, so a bad configuration
            // leaves logging without this provider instead of stopping startup.
            try
            {
                var provider = new PlatformHttpLoggerProvider(configuration);
                builder.AddPlatformBatchLoggerProvider(provider);
            }
            catch (Exception e)
            {
                SimpleLogger.WriteLine("Failed to add Platform Http Logger: {0}", e.Message);
            }
            // The builder is always returned, even when the provider could not be added, so
            // chained calls keep working.
            return builder;
        }
    }
}
