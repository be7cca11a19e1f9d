using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Models;
using Platform.SourceGenerators;

namespace Platform.MessageBus
{
    [GenerateRegistrations(false)]
    public class Module
    {
        /// <summary>
        /// PostConfigure runs after all Configure calls, so these App values overwrite any names
        /// bound from the MessageBus section.
        /// </summary>
        private static void OnConfigureServices(IServiceCollection services, IConfiguration configuration = null)
        {
            services.PostConfigure<MessageBusOptions>(options =>
            {
                options.ServiceName = configuration["App:ServiceName"];
                options.HostName = configuration["App:HostName"];
                options.InstanceName = configuration["App:InstanceName"];
            });
        }

        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration = null)
        {
            // The MessageBus section is bound first, and the App names are then applied over it.
            services.Configure<MessageBusOptions>(configuration.GetPath("MessageBus"));
            OnConfigureServices(services, configuration);
        }
    }
}
