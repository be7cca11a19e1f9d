/*
 * Builds the set of save-changes interceptors for a context. It resolves every registered
 * interceptor and orders them so that each one comes after the interceptors it names as
 * dependencies. It then keeps only those whose Initialize accepts the context. All kept
 * interceptors are initialized with one shared timestamp.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

using static System.Linq.Enumerable;
using static Platform.StringExtensions;

namespace Platform.EntityFramework
{
    [Singleton(typeof(ISaveChangesInterceptorFactory<>))]
    internal class SaveChangesInterceptorFactory<TContext> : ISaveChangesInterceptorFactory<TContext>
        where TContext : DbContext
    {
        private readonly IServiceProvider ServiceProvider;

        public SaveChangesInterceptorFactory(IServiceProvider serviceProperty)
        {
            ServiceProvider = serviceProperty;
        }

        public ISaveChangesInterceptor<TContext>[] CreateInterceptors(TContext context)
        {
            // One timestamp is taken per call and passed to every interceptor, so they all record
            // the same time for a save.
            var now = ServiceProvider.GetService<Services.ITimestampService>()?.GetNextTimestamp() ?? DateTimeOffset.Now;

            var interceptors = ServiceProvider.GetServices<ISaveChangesInterceptor<TContext>>().ToList();
            var dependencies = new List<ISaveChangesInterceptor<TContext>>();

            foreach (var interceptor in interceptors)
                UpdateDependencyInterceptors(interceptors, interceptor, dependencies);

            // Initialize runs in dependency order, and an interceptor that returns false is
            // dropped. Interceptors that depend on it are still kept.
            return
                dependencies
                    .Where(i =>
                        i.Initialize(context, now)
                    ).ToArray();
        }

        private void UpdateDependencyInterceptors(IEnumerable<ISaveChangesInterceptor<TContext>> interceptors, ISaveChangesInterceptor<TContext> interceptor, List<ISaveChangesInterceptor<TContext>> dependencies)
        {
            UpdateDependencyInterceptors(interceptors, interceptor, dependencies, new HashSet<ISaveChangesInterceptor<TContext>>());
        }

        /// <summary>
        /// A depth-first walk. Each named dependency is placed before the interceptor itself, and
        /// names with no matching registration are ignored. For example, with A depending on B and
        /// A visited first: B is not yet placed, so B is added, then A, giving [B, A]. In a cycle,
        /// the visiting set ends the recursion, so the interceptor reached second is placed before
        /// the one it depends on.
        /// </summary>
        private void UpdateDependencyInterceptors(IEnumerable<ISaveChangesInterceptor<TContext>> interceptors, ISaveChangesInterceptor<TContext> interceptor, List<ISaveChangesInterceptor<TContext>> dependencies, HashSet<ISaveChangesInterceptor<TContext>> visiting)
        {
            // Already placed interceptors are skipped, which also stops a repeat visit from adding
            // duplicates. Interceptors still being placed are skipped as well.
            if (dependencies.Contains(interceptor) || !visiting.Add(interceptor))
                return;

            foreach (var name in interceptor.Dependencies ?? Array.Empty<string>())
            {
                if (dependencies.Any(i => i.Name.IsLike(name)))
                    continue;

                var target = interceptors.FirstOrDefault(i => i.Name.IsLike(name));
                if (target is not null)
                    UpdateDependencyInterceptors(interceptors, target, dependencies, visiting);
            }

            dependencies.Add(interceptor);
        }
    }
}
