using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.DependencyInjection;
using Platform.Hosting.Tasks;

namespace Platform.Hosting
{
    [GenerateRegistrations(false)]
    public static partial class Module
    {
        /// <summary>
        /// Configures the services.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="configuration">The configuration.</param>
        public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration? configuration = null)
        {
            // Registered as a singleton so every resolution shares one start handler for the
            // lifetime of the container.
            services.AddSingleton<IApplicationStartHandler, HostingApplicationStartHandler>();

            // The runner is registered once under its concrete type; the two aliases below resolve
            // that same instance instead of creating separate runners.
            services.AddSingleton<BackgroundTaskRunner>();
            services.AddSingleton<IBackgroundTaskRunner>(s => s.GetRequiredService<BackgroundTaskRunner>());
            services.AddSingleton<IBackgroundTask>(s => s.GetRequiredService<BackgroundTaskRunner>());

            return services;
        }
    }
}
