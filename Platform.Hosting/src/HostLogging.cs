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
            // The whole configuration is handed on: the providers read their "Logging" keys from
            // it, and the file provider also reads "App:*".
            services.AddLogging(builder => builder.AddHostLogging(configuration));
        }
    }
}
