using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Platform.Hosting
{
    /// <summary>
    /// Provides a host logging.
    /// </summary>
    public static partial class HostLogging
    {
        /// <summary>Adds a host logging.</summary>
        public static void AddHostLogging(this IServiceCollection services, IConfiguration configuration)
        {
            // Only the "Logging" section is handed on, so the logging setup reads keys relative to
            // it, such as "File:Path".
            IConfigurationSection section = configuration.GetSection("Logging");
            services.AddLogging(builder => builder.AddHostLogging(section));
        }
    }
}
