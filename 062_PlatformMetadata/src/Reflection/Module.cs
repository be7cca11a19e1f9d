using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Metadata.Services;

namespace Platform.Metadata.Reflection;

    /// <summary>
    /// Static class that manages the configuration of generated services for the application's
    /// dependency injection container.
    /// </summary>
    [GenerateRegistrations(false)]
    public static class Module
    {
        /// <summary>
        /// Configures the services for the application.
        /// </summary>
        /// <param name="services">The collection of services to configure.</param>
        /// <param name="configuration">The configuration to use.</param>
        /// <returns>The configured service collection.</returns>
        [ExcludeFromCodeCoverage]
        [GeneratedCode("Platform.DependencyInjection.SourceGenerators.Generators.ObservableGenerator", "5.3.412.0")]
        public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration? configuration = null)
        {
            // Register singleton MetadataService
            services.AddSingleton<Services.MetadataService>();
            
            // Register MetadataService as IMetadataService
            services.AddSingleton<IMetadataService>(s => s.GetService<MetadataService>());

            // Provide IMetadataServiceBuilder service
            services.AddSingleton<IMetadataServiceBuilder>(s => s.GetService<MetadataService>());

            return services;
        }
    }
