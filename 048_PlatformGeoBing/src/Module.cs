using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Platform.DependencyInjection;
using Platform.Hosting;
using Platform.Geo;
using Platform.Geo.Bing.Initializers;
using Platform.Geo.Bing.Options;
using Platform.Geo.Bing.Services;

namespace Platform.Geo.Bing;

[GenerateRegistrations(false)]
public static class Module {
    public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration? configuration = null) {
        // Initializable
        services.AddScoped<BingInitializer>();
        // Resolves the same scoped BingInitializer instance, so it runs as an initialize task
        // without a second instance being built within the scope.
        services.AddScoped<IInitializeTask>(s => s.GetService<BingInitializer>()!);

        // Configuration
        services.Configure<BingOptions>(configuration.GetPath("Geo:Bing"));

        // Services
        services.AddSingleton<IGeoService, BingGeoService>();

        return services;
    }
}
