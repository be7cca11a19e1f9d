using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework.DbUpdateNotification;
using Platform.Hosting;
using Platform.Services;
using Platform.Tasks;

namespace Platform.EntityFramework.Cache
{
    /// <summary>
    /// A background task to cache data in memory.  Loads all the data.  Assumes the data is <see cref="DbSet{TEntity}"/> in a <see cref="DbContext"/>.  It will try and pickup changes and automatically
    /// reload the data.
    /// </summary>
    /// <typeparam name="TDataContext">The type of <see cref="DbContext"/> we expect the data to be loaded from.</typeparam>
    /// <typeparam name="TCacheInstance">The type of cache object to construct.</typeparam>
    public abstract class ReadOnlyCacheInstanceBackgroundTask<TDataContext, TCacheInstance> : WorkerBackgroundTask, IDbUpdateDataChangedHandler<TDataContext>, IAsyncLoader
        where TDataContext : DbContext
        where TCacheInstance : class, new()
    {
        /// <summary>
        /// Built once per closed generic type in the constructor and only read afterwards, so each
        /// reload walks the same list of array properties in the same order.
        /// </summary>
        private readonly PropertyEntry[] Properties;

        /// <summary>
        /// Links one array property on the cache object to the DbSet property on the context with
        /// the same element type, plus the closed LoadSetAsync used to fill it.
        /// </summary>
        private class PropertyEntry
        {
            public PropertyInfo ContextProperty { get; set; }
            public PropertyInfo InstanceProperty { get; set; }
            public Type EntityType { get; set; }
            public MethodInfo LoadMethodInfo { get; set; }
        }
        
        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        public ReadOnlyCacheInstanceBackgroundTask()
        {
            var dataContextType = typeof(TDataContext);
            var instanceType = typeof(TCacheInstance);

            // LoadSetAsync is generic over the entity type, which is only known through
            // reflection, so the open method is found here and closed per element type below.
            var loadSetMethod = typeof(ReadOnlyCacheInstanceBackgroundTask<,>).MakeGenericType(dataContextType, instanceType).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.IsGenericMethod && m.Name == nameof(LoadSetAsync));
            
            var properties = new System.Collections.Generic.List<PropertyEntry>();

            // Find every array property.
            foreach (var p in instanceType.GetProperties())
            {
                // Only array properties are filled; lists, scalars and other properties keep
                // whatever TCacheInstance's constructor gives them.
                if (!p.PropertyType.IsArray)
                {
                    continue;
                }

                var elementType = p.PropertyType.GetElementType();
                
                // MakeGenericMethod checks the class constraint on TEntity, so an array of a value
                // type throws here and the constructor fails.
                var method = loadSetMethod.MakeGenericMethod(elementType);
                
                // The first public DbSet<T> whose T equals the array element type exactly is used;
                // an array of a base type does not match a DbSet of a derived type.
                var property = dataContextType.GetProperties(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(p => p.PropertyType.IsGenericType && p.PropertyType.GenericTypeArguments.First() == elementType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>));
                // An array with no matching DbSet is skipped silently and stays null on every
                // loaded instance.
                if (property == null)
                {
                    continue;
                }

                properties.Add(new PropertyEntry { InstanceProperty = p, ContextProperty = property, EntityType = elementType, LoadMethodInfo = method });
            }

            Properties = properties.ToArray();
        }
        /// <summary>
        /// Returns if the asynchronous data has been loaded.
        /// </summary>
        public AsyncManualResetEvent IsLoaded { get; } = new AsyncManualResetEvent(false);

        /// <summary>
        /// Returns the intsance of <see cref="TCacheInstance"/>.
        /// </summary>
        public TCacheInstance Instance { get; private set; }

        /// <summary>
        /// Asynchronously waits for the instance to be loaded and then returns it.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>A task with the instance.</returns>
        public async Task<TCacheInstance> GetInstanceAsync(CancellationToken cancellationToken)
        {
            await IsLoaded.WaitAsync(cancellationToken);
            return Instance;
        }
        
        /// <summary>
        /// Allows for the loading of the instance data, by default this will automatically load every array of <see cref="DbSet{TEntity}"/> into each <see cref="PropertyEntry"/> and corresponding array in the cache object instance.
        /// </summary>
        /// <param name="context">The context to query from.</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>A task that could be awaited to be finished.</returns>
        protected virtual async Task<TCacheInstance> LoadDataAsync(TDataContext context, CancellationToken cancellationToken)
        {
            // A fresh object is filled on each load and only then assigned to Instance, so readers
            // never see a half-filled cache.
            var instance = new TCacheInstance();
            
            foreach (var entry in Properties)
            {
                // Sets are awaited one at a time because they share a single context, which does
                // not allow concurrent queries.
                await (Task)entry.LoadMethodInfo.Invoke(this, new object[] { entry, context, instance, cancellationToken });
            }

            return instance;
        }

        /// <summary>
        /// Loads the set.
        /// </summary>
        /// <param name="entry">The <see cref="PropertyEntry"/> instance.</param>
        /// <param name="context">The database context.</param>
        /// <param name="instance">The cache object instance.</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <typeparam name="TEntity">The database type.</typeparam>
        /// <returns>A task that can be awaited to be finished.</returns>
        private async Task LoadSetAsync<TEntity>(PropertyEntry entry, TDataContext context, TCacheInstance instance, CancellationToken cancellationToken)
            where TEntity : class
        {
            // Loads the whole table with no filter or paging, so memory use grows with the row
            // count.
            var array = await context.Set<TEntity>().AsQueryable().ToArrayAsync(cancellationToken);
            
            entry.InstanceProperty.SetValue(instance, array);
        }
        
        /// <inheritdoc/>
        protected async override Task<TimeSpan?> OnStartAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            // Create a scope for the database and other services that will be used.
            using var scope = ServiceProvider.CreateScope();
            
            // Get the context.
            var context = scope.ServiceProvider.GetRequiredService<TDataContext>();
            
            // Create the cache storage instance.
            Instance = await LoadDataAsync(context, cancellationToken);

            // Signalled only after Instance is assigned, so GetInstanceAsync never returns null
            // once it wakes; it is never reset, so later reloads leave waiters unblocked and they
            // get the previous instance until the new one is swapped in.
            IsLoaded.Set();
            
            await OnInstanceChangedAsync(context, now, cancellationToken);

            // Null tells the worker there is no scheduled rerun; later refreshes come only from
            // data-changed notifications.
            return null;
        }

        /// <inheritdoc/>
        protected override Task<TimeSpan?> OnRunAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            // Does nothing, as reloading is driven by OnDataChangedAsync instead of a timer.
            return Task.FromResult(default(TimeSpan?));
        }
        
        /// <summary>
        /// Called when <see cref="Instance"/> is changed.
        /// </summary>
        /// <param name="context">The <see cref="DbContext"/> that was used to load.</param>
        /// <param name="now">The time it was changed.</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>A task that can be awaited to know when it is finished.</returns>
        protected virtual Task OnInstanceChangedAsync(TDataContext context, DateTimeOffset now, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when data has changed.
        /// </summary>
        /// <param name="context">The context containing the changes.</param>
        /// <param name="now">The time the changes were made.</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        async Task IDbUpdateDataChangedHandler<TDataContext>.OnDataChangedAsync(TDataContext context, DateTimeOffset now, CancellationToken cancellationToken)
        {
            // Look to see if this set has changed, that is the one we are watching.
            var entries = context.ChangeTracker.Entries();

            // Check to see if anything has changed in the entries.
            if (entries.Any(e => e.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged && Properties.Any(p => p.EntityType == e.Metadata.ClrType)))
            {
                // Reloads every cached set, not just the changed one, using a context from a new
                // scope so the cached entities are not tracked by the caller's context.
                using var scope = ServiceProvider.CreateScope();
                var loadContext = scope.ServiceProvider.GetRequiredService<TDataContext>();
                Instance = await LoadDataAsync(loadContext, cancellationToken);
                
                await OnInstanceChangedAsync(loadContext, now, cancellationToken);
            }
        }
    }
}
