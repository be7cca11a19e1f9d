using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.MessageBus.Abstract
{
    /// <summary>
    /// Interface for other initializers that want to setup ports and adapters
    /// </summary>
    public interface IMessageBusInitializer
    {
        /// <summary>
        /// Called at the start of execution after all dependencies have been initialized
        /// </summary>
        void Initialize(IServiceCollection serviceCollection, IConfigurationRoot configuration);
    }
}
