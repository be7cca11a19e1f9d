/*
 * Declares a named module with an Initialize step that receives the host and a service collection,
 * plus asynchronous start and stop.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Modules.Abstract
{
    public interface IModule
    {
        string Name { get; }
        void Initialize(IModuleHost host, IServiceCollection servicesBuilder);
        Task StartAsync();
        Task StopAsync();
    }
}
