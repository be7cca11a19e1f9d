/*
 * Collects every registered ISaveChangesInterceptor, both the general ones and those for TContext.
 * It orders them so each one follows the interceptors it names as dependencies. It then keeps only
 * those whose Initialize accepts the given context. The ordering is a depth-first walk:
 * UpdateDependencyInterceptors places dependencies before the interceptor that needs them and
 * skips any interceptor already placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.EntityFramework.Services;

[Singleton(typeof(ISaveChangesInterceptorFactory<>))]
internal class SaveChangesInterceptorFactory<TContext> : ISaveChangesInterceptorFactory<TContext>
    where TContext : DbContext
{
    private readonly IServiceProvider ServiceProvider;

    public SaveChangesInterceptorFactory(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }

    public ISaveChangesInterceptor[] CreateInterceptors(DbContext context)
    {
        var interceptors = ServiceProvider.GetServices<ISaveChangesInterceptor>()
            .Concat(ServiceProvider.GetServices<ISaveChangesInterceptor<TContext>>())
            .ToList();

        var initializedInterceptors = new List<ISaveChangesInterceptor>();

        foreach (var interceptor in interceptors)
        {
            UpdateDependencyInterceptors(interceptors, interceptor, initializedInterceptors, 0);
        }

        // Filtering runs after ordering, so an interceptor rejected by Initialize still affects
        // where the others sit. ToArray calls Initialize once on each, in dependency order.
        return initializedInterceptors
            .Where(i => i.Initialize(context))
            .ToArray();
    }

    private void UpdateDependencyInterceptors(
        IEnumerable<ISaveChangesInterceptor> interceptors,
        ISaveChangesInterceptor interceptor,
        List<ISaveChangesInterceptor> dependencies,
        int count)
    {
        // Stops when the interceptor is already placed, which also keeps duplicates out of the
        // result.
        if (dependencies.Contains(interceptor)) return;

        // If A names B and B names A, the calls recurse back and forth until the depth passes
        // 10000, and then this throws.
        if (count > 10000) throw new Exception($"Infinite loop detected in {interceptor.Name} interceptor dependencies.");

        foreach (var name in interceptor.Dependencies ?? [])
        {
            // Names are matched with IsLike rather than plain equality, and a dependency already
            // placed is skipped.
            if (dependencies.Any(i => i.Name.IsLike(name))) continue;

            var dependency = interceptors.FirstOrDefault(i => i.Name.IsLike(name));
            // A dependency name that matches no registered interceptor is ignored.
            if(dependency != null) UpdateDependencyInterceptors(interceptors, dependency, dependencies, count + 1);
        }

        // Added only after all its dependencies, which places it later in the list.
        dependencies.Add(interceptor);
    }
}
