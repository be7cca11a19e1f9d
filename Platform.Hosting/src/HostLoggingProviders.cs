using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Hosting
{
    public static partial class HostLogging
    {
        /// <summary>
        /// Applies the Logging section's LogLevel filters and adds the Platform logging providers;
        /// each writes only where Logging:&lt;Name&gt;:IsEnabled switches it on. They take the
        /// configuration root, since the file provider also reads App:*. Adds the bulk loggers
        /// (IBulkLogger&lt;T&gt;) too; the providers register the ILoggerFlush.
        /// </summary>
        public static ILoggingBuilder AddHostLogging(this ILoggingBuilder builder, IConfiguration configuration)
        {
            builder.AddConfiguration(configuration.GetSection("Logging"));
            builder.AddPlatformConsoleLogger(configuration);
            builder.AddPlatformDebugLogger(configuration);
            builder.AddPlatformFileLogger(configuration);
            builder.AddPlatformHttpLogger(configuration);
            builder.AddPlatformDatabaseLogger(configuration);
            builder.AddPlatformInteractiveLogger(configuration);
            builder.Services.TryAdd(ServiceDescriptor.Singleton(typeof(IBulkLogger<>), typeof(BulkLogger<>)));
            return builder;
        }
    }
}
