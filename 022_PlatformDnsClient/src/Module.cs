using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Dns.Client.Services;

namespace Platform.Dns.Client
{
    [GenerateRegistrations(false)]
    public static class Module
    {
        /// <summary>
        /// The configuration argument is never read here.
        /// </summary>
        public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration? configuration = null)
        {
            // Singleton: one DnsClient instance serves every resolver for the container's
            // lifetime, so it must tolerate concurrent use.
            services.AddSingleton<IDnsClient, DnsClient>();
            return services;
        }
    }
}
