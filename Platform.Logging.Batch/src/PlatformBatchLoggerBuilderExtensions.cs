using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Platform.Logging;

public static class PlatformBatchLoggerBuilderExtensions
{
    /// <summary>
    /// Adds the provider and enlists it for flushing: ILoggerFlush is registered once, as the
    /// PlatformBatchLoggerFlushService that flushes every provider added this way.
    /// </summary>
    public static ILoggingBuilder AddPlatformBatchLoggerProvider<T>(this ILoggingBuilder builder, PlatformBatchLoggerProvider<T> provider) where T : PlatformBatchLoggerOptions, new()
    {
        builder.AddProvider(provider);
        builder.Services.AddSingleton<ILoggerFlushProvider>(provider);
        builder.Services.TryAddSingleton<ILoggerFlush, PlatformBatchLoggerFlushService>();
        return builder;
    }
}
