using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.MessageBus.Implementation;

namespace Platform.MessageBus
{
    /// <summary>
    /// The generated ConfigureServices registers the bus services from their attributes and binds
    /// MessageBusOptions to the MessageBus section.
    /// </summary>
    [GenerateRegistrations(false)]
    public static partial class Module
    {
        /// <summary>
        /// PostConfigure runs after all Configure calls, so these App values overwrite any names
        /// bound from the MessageBus section.
        /// </summary>
        static partial void OnConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // The content converter names types through the type mapper.
            Platform.DependencyInjection.ServiceCollectionExtensions.AddTypeMapper(services);
            services.PostConfigure<MessageBusOptions>(options =>
            {
                options.ServiceName = configuration["App:ServiceName"];
                options.HostName = configuration["App:HostName"];
                options.InstanceName = configuration["App:InstanceName"];
            });
        }
    }
}
