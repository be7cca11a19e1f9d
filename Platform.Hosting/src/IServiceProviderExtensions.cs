/*
 * Runs the platform's initializers and background tasks from a service provider. Initializers run
 * one at a time by Order, each after the initializers it depends on, while background tasks run
 * all at once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Hosting
{
    public static class IServiceProviderExtensions
    {
        /// <summary>
        /// Initialize a platform service container
        /// </summary>
        public static async Task RunInitializersAsync(this IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
        {
            // Initializers are resolved from a scope that is disposed after all have run, so
            // scoped initializers live only for this call.
            using var scope = serviceProvider.CreateScope();
            var initializers = scope.ServiceProvider.GetServices<IInitializeTask>().OrderBy(i => i.Order).ToList();

            var done = new System.Collections.Generic.List<string>();
            while (initializers.Count > 0)
            {
                // Each round takes the lowest-Order initializer whose Dependencies have all
                // finished. For example, A (Order 1, depends on B) and B (Order 2) run B first,
                // then A.
                var initializer = initializers.FirstOrDefault(i => i.Dependencies == null || i.Dependencies.All(d => done.Contains(d)));
                // If no initializer qualifies, because of a cycle or a name no initializer
                // provides, the loop throws and the rest never run.
                if (initializer == null)
                    throw new Exception("Initializer Dependencies cannot be fulfilled");

                await Task.Run(() => initializer.RunAsync(cancellationToken));

                initializers.Remove(initializer);
                // Other initializers' Dependencies must use this name: Name, or the simple type
                // name when Name is null.
                done.Add(initializer.Name ?? initializer.GetType().Name);
            }
        }

        /// <summary>
        /// Run platform background tasks
        /// </summary>
        public static async Task RunBackgroundTasksAsync(this IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
        {
            // Only AutoStart tasks are started, each on the thread pool at the same time. The
            // returned task completes when all have finished and faults if any of them faults.
            await Task.WhenAll(serviceProvider.GetServices<IBackgroundTask>().Where(s => s.AutoStart).ToList().Select(t => Task.Run(() => t.RunAsync(cancellationToken))).ToList());
        }
    }
}
