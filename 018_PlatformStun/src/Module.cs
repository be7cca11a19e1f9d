using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Stun.Options;

namespace Platform.Stun
{
    [GenerateRegistrations(false)]
    public static partial class Module
    {
        /// <summary>
        /// Binds StunOptions to the "Stun" configuration section so IOptionsMonitor in StunClient
        /// sees the values and any later reloads.
        /// </summary>
        public static partial IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<StunOptions>(configuration.GetPath("Stun"));
            return services;
        }
    }
}
