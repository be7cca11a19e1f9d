using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Hosting;
using Platform.Logging.Remote;
using Platform.Logging.Remote.Options;
using Platform.Logging.Remote.Tasks;

namespace Platform.Logging.Remote
{
    /// <summary>
    /// Represents the <see cref="IServiceCollection"/> configuration module
    /// </summary>
    [GenerateRegistrations(false)]
    public static class Module
    {
        /// <summary>
        /// Registers the module services
        /// </summary>
        [GeneratedCode("Platform.DependencyInjection.SourceGenerators.Generators.ObservableGenerator", "5.3.412.0")]
        [ExcludeFromCodeCoverage]
        public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration? configuration = null)
        {
            // Options
            services.Configure<RemoteLoggerOptions>(configuration.GetPath("Logging:Remote"));

            // Services
            services.AddSingleton<RemoteLoggerCleanupTask>();

            // Routines
            services.AddSingleton<IBackgroundTask>(s => s.GetService<RemoteLoggerCleanupTask>());

            return services;
        }
    }
}
