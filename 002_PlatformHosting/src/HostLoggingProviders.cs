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
        /// Applies the section's LogLevel filters and adds each logging provider that
        /// &lt;Name&gt;:IsEnabled switches on (Console and Debug), with an ILoggerFlush for them and the
        /// bulk loggers (IBulkLogger&lt;T&gt;).
        /// </summary>
        public static ILoggingBuilder AddHostLogging(this ILoggingBuilder builder, IConfigurationSection section)
        {
            builder.AddConfiguration(section);
            var console = section.GetValue("Console:IsEnabled", false);
            var debug = section.GetValue("Debug:IsEnabled", false);
            if (console)
                builder.AddConsole();
            if (debug)
                builder.AddDebug();
            builder.Services.TryAddSingleton<ILoggerFlush>(new HostLoggerFlush(console, debug));
            builder.Services.TryAdd(ServiceDescriptor.Singleton(typeof(IBulkLogger<>), typeof(BulkLogger<>)));
            return builder;
        }

        /// <summary>
        /// Flushes the outputs of the providers that were added.
        /// </summary>
        private class HostLoggerFlush : ILoggerFlush
        {
            private readonly bool FlushConsole;
            private readonly bool FlushDebug;

            public HostLoggerFlush(bool console, bool debug)
            {
                FlushConsole = console;
                FlushDebug = debug;
            }

            public async Task FlushAsync(CancellationToken cancellationToken = default)
            {
                if (FlushConsole)
                    await System.Console.Out.FlushAsync(cancellationToken);
                if (FlushDebug)
                    System.Diagnostics.Debug.Flush();
            }
        }
    }
}
