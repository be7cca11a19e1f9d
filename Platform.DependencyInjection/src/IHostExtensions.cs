/*
 * Resolves every IInitializeTask in a new service scope and awaits them one at a time, lowest
 * Order first.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Platform.DependencyInjection
{
    public static class IHostExtensions
    {
        public static async Task RunInitializersAsync(this IHost host, CancellationToken cancellationToken)
        {
            // The scope is disposed only after the last task finishes, so scoped dependencies stay
            // alive across all awaits.
            using var scope = host.Services.GetRequiredService<IServiceScopeFactory>().CreateScope();
            var initializers = scope.ServiceProvider.GetServices<IInitializeTask>();
            if (initializers != null)
            {
                // OrderBy is stable, so equal Order values keep the order GetServices returned; a
                // thrown exception skips the remaining tasks.
                foreach (var initializer in initializers.OrderBy(i => i.Order).ToArray())
                {
                    await initializer.RunAsync(cancellationToken);
                }
            }
        }
    }
}
