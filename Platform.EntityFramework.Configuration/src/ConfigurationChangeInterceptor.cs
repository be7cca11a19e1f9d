/*
 * When the base class invokes its saved-changes hooks, checks whether any tracked TEntity entries
 * changed and, if so, reads every TEntity row into a name-to-value dictionary and hands it to
 * RaiseReload. The sync and async overrides follow the same steps, and DataContext comes from the
 * base class.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Platform.Configuration.DatabaseConfiguration;

namespace Platform.EntityFramework.Configuration
{
    internal class ConfigurationChangeInterceptor<TContext, TEntity> : SaveChangesInterceptorBase<TContext>
        where TContext : DbContext
        where TEntity : class, IConfigurationOption
    {
        private readonly IDatabaseConfigurationChangeNotifications NotificationService;

        public ConfigurationChangeInterceptor(IDatabaseConfigurationChangeNotifications notificationService)
        {
            NotificationService = notificationService;
        }

        protected override void OnSavedChanges()
        {
            // Returning early when no TEntity entry changed spares a full table read on saves that
            // touch other entities.
            if (DataContext.ChangeTracker.Entries<TEntity>().Changes().Any() is false)
                return;

            // The whole set is queried, not only the changed entries, so reload receives every
            // option; a duplicate Name makes ToDictionary throw.
            var settings = DataContext
                .Set<TEntity>()
                .AsQueryable()
                .ToDictionary(
                    e => e.Name,
                    e => e.Value
                );

            NotificationService.RaiseReload(settings);
        }

        protected override async Task OnSavedChangesAsync(CancellationToken cancellationToken = default)
        {
            if (DataContext.ChangeTracker.Entries<TEntity>().Changes().Any() is false)
                return;

            var settings = await DataContext
                .Set<TEntity>()
                .AsQueryable()
                .ToDictionaryAsync
                (
                    e => e.Name,
                    e => e.Value,
                    cancellationToken
                );

            NotificationService.RaiseReload(settings);
        }
    }
}
