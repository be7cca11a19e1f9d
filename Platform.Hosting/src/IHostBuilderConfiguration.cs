/*
 * Lets a component register services into the host's service collection while building.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting
{
    public interface IHostBuilderConfiguration
    {
        void ConfigureServices( HostBuilderContext context, IServiceCollection services);
    }
}
