using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Platform.Hosting;

public static class AvaloniaLogging
{
    /// <summary>
    /// The Avalonia host's logging: the providers that Logging:&lt;Name&gt;:IsEnabled switches on, in
    /// place of any the builder added by default, and the ILoggerFlush the host flushes at exit.
    /// </summary>
    public static ILoggingBuilder InitializePlatformAvaloniaLogging(this ILoggingBuilder builder, HostBuilderContext context)
    {
        builder.ClearProviders();
        return builder.AddHostLogging(context.Configuration);
    }
}
