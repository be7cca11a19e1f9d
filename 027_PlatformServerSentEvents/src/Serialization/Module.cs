using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Platform.ServerSentEvents.Services;
using Platform.DependencyInjection;

namespace Platform.ServerSentEvents.Serialization;

/// <summary>
/// Registers services.
/// </summary>
[GenerateRegistrations(false)]
public static class Module
{
    /// <summary>
    /// Configures services.
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configuration"></param>
    /// <returns></returns>
    public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration configuration = null)
    {
        // Registered as a singleton so the prebuilt options and their caches are shared; a second
        // call adds a second registration of the same service.
        services.AddSingleton<IServerSentEventSerializer, ServerSentEventSerializer>();
        return services;
    }
}
