using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Hosting
{
    public static class BlazorLogging
    {
        /// <summary>
        /// The Blazor host's logging: the host's providers and the browser console (Blazor) provider,
        /// each switched on by Logging:&lt;Name&gt;:IsEnabled, in place of any the builder added by
        /// default, and the ILoggerFlush the host flushes at exit.
        /// </summary>
        public static ILoggingBuilder InitializePlatformBlazorLogging(this ILoggingBuilder builder, HostBuilderContext context)
        {
            builder.ClearProviders();
            builder.AddHostLogging(context.Configuration);
            return builder.AddPlatformBlazorLogger(context.Configuration);
        }
    }
}
