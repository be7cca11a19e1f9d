/*
 * Keeps a second context's store in step with the data context. At start it loads each listed
 * entity type through a scoped TDataContext and moves those entities into a TCacheContext as
 * Added. After each save of the data context it replays the changed entries of those types into a
 * fresh cache context and saves it. Both passes run in their own DI scope and end by passing the
 * cache context to the overridable OnDataChangedAsync hook.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.EntityFramework.DbUpdateNotification;
using Platform.EntityFramework.Models;
using Platform.Hosting;
using Platform.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Cache
{
    public abstract class DbContextReadCacheBackgroundTask<TDataContext, TCacheContext> : WorkerBackgroundTask , IDbUpdateDataChangedHandler<TDataContext>, Platform.Services.IAsyncLoader
    where TDataContext : DbContext
    where TCacheContext : DbContext
    {
        /// <summary>
        /// Set only after the whole start pass finishes, so callers can wait on it before reading
        /// the cache.
        /// </summary>
        public AsyncManualResetEvent IsLoaded { get; } = new AsyncManualResetEvent(false);

        /// <summary>
        /// The base getter returns null, so derived classes must override it before loading or
        /// change filtering can enumerate it.
        /// </summary>
        protected virtual Type[] EntityTypes { get; }

        protected virtual async Task LoadInitialDataAsync(TDataContext context, CancellationToken cancellationToken)
        {
            foreach(var type in EntityTypes)
            {
                // LoadAsync is generic, so reflection closes it over each runtime type before the
                // returned Task is awaited; the loaded rows end up in the change tracker that the
                // start pass reads next.
                await (Task)typeof(EntityFrameworkQueryableExtensions).GetMethod("LoadAsync").MakeGenericMethod(new[] { type })
                    .Invoke(null, new object[] { DbContextExtensions.Query(context, type), cancellationToken });
            }
        }

        /// <summary>
        /// Selects the changed entries of the cached entity types
        /// </summary>
        protected virtual IEnumerable<EntityEntry> GetChangedData(IEnumerable<EntityEntry> source)
        {
            // Matches each cached type against the CLR type of the entry's metadata.
            return source.Where(e => e.State != EntityState.Unchanged && EntityTypes.Any(t => t == e.Metadata.ClrType));
        }


        protected override async Task<TimeSpan?> OnStartAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            using (var scope = ServiceProvider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<TDataContext>();

                await LoadInitialDataAsync(db, cancellationToken);

                var db_cache = scope.ServiceProvider.GetRequiredService<TCacheContext>();

                // ToList takes a snapshot because detaching entries changes the tracker that is
                // being enumerated.
                foreach (var e in db.ChangeTracker.Entries().ToList())
				{
					// force into added state
					e.State = EntityState.Detached;
					db_cache.Attach(e.Entity).State = EntityState.Added;
				}

				// The cache context is not saved here, so the hook sees the loaded entities still
				// marked Added.
				await OnDataChangedAsync(db_cache, cancellationToken);

				IsLoaded.Set();
            }

            return default;
        }

        protected override Task<TimeSpan?> OnRunAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            return Task.FromResult<TimeSpan?>(default);
        }

        /// <summary>
        /// Runs after a data-context save. For example, a Deleted entry is detached, marked Deleted
        /// in the cache context, removed from the cache store by SaveChangesAsync, detached there
        /// and marked Deleted again in context, so later handlers find the same states.
        /// </summary>
        async Task IDbUpdateDataChangedHandler<TDataContext>.OnDataChangedAsync(TDataContext context, DateTimeOffset now, CancellationToken cancellationToken)
        {
            using (var scope = ServiceProvider.CreateScope())
            {
                // Keyed by entity instance, so the same objects can be re-marked in both contexts.
                var entityStates = new Dictionary<object, EntityState>();
                foreach (var e in GetChangedData(context.ChangeTracker.Entries()).ToList())
                {
                    // cache state
                    entityStates[e.Entity] = e.State;
                    // detach from the primary context so the cache context can track the entity
                    e.State = EntityState.Detached;
                }

				var db_cache = scope.ServiceProvider.GetRequiredService<TCacheContext>();

				// repeat same changes in the context
				foreach (var entityState in entityStates)
                    db_cache.Entry(entityState.Key).State = entityState.Value;
                await db_cache.SaveChangesAsync(cancellationToken);
				// release entities from the cache context
				foreach(var e in db_cache.ChangeTracker.Entries().ToList())
					e.State = EntityState.Detached;
				// restore state for primary context
				foreach (var entityState in entityStates)
					context.Entry(entityState.Key).State = entityState.Value;
				// By this point the cache context tracks nothing, unlike the start pass, where the
				// hook sees Added entries.
				await OnDataChangedAsync(db_cache, cancellationToken);		
            }
        }

        protected virtual Task OnDataChangedAsync(TCacheContext context, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

    }

}
