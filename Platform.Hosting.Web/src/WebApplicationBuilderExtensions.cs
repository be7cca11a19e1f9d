/*
 * Builds a WebApplication and registers its service provider with ServiceHost, or builds and then
 * runs it through the platform run path; the run variant returns the host only after the run ends.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Hosting;

public static class WebApplicationBuilderExtensions
{
    public static WebApplication BuildPlatform(this WebApplicationBuilder builder)
    {
        WebApplication host = builder.Build();
        // Logging is skipped when no ILoggerFactory is registered.
        ILogger? logger = host.Services.GetService<ILoggerFactory>()?.CreateLogger("Program");
        logger?.Critical("Starting application");
        logger?.Debug("Host set application service providers");
        ServiceHost.SetProvider(host.Services);
        return host;
    }

    public static async Task<WebApplication> RunPlatformAsync(this WebApplicationBuilder builder, CancellationToken cancellationToken = default)
    {
        WebApplication host = builder.BuildPlatform();
        await host.RunPlatformAsync(cancellationToken);
        return host;
    }
}
