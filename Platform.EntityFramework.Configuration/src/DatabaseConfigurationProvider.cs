/*
 * Keeps configuration data in step with a database table of name/value options. When a save
 * changes any entity of the option type, the handler re-reads the whole table into Data and calls
 * OnReload so configuration readers see fresh values, and other saves are ignored. Both handlers
 * do the same work, the async one with cancellation. Data stays empty until the first matching
 * signal.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Platform.EntityFramework.Signals;
using Platform.Signals;

namespace Platform.EntityFramework.Configuration
{
    public class DatabaseConfigurationProvider<TContext, TEntity> : ConfigurationProvider,
        IDualSignalHandler<DataContextAcceptedChangesSignal<TContext>>
        where TContext : DbContext
        where TEntity : class, IConfigurationOption
    {
        public void OnSignal(object sender, DataContextAcceptedChangesSignal<TContext> signal)
        {
            if (signal.SaveChangesChangedEntityEntries.Select(e => e.Entity).OfType<TEntity>().Any())
            {
                // Names differing only by case, or null names, make the dictionary build throw.
                Data =
                    signal.DataContext.Set<TEntity>()
                          .AsQueryable()
                          .ToDictionary(e => e.Name, e => e.Value, StringComparer.OrdinalIgnoreCase);
                OnReload();
            }
        }

        public async Task OnSignalAsync(object            sender,
                                        DataContextAcceptedChangesSignal<TContext> signal,
                                        CancellationToken cancellationToken)
        {
            if (signal.SaveChangesChangedEntityEntries.Select(e => e.Entity).OfType<TEntity>().Any())
            {
                Data =
                    await signal.DataContext.Set<TEntity>()
                                .AsQueryable()
                                .ToDictionaryAsync(e => e.Name, e => e.Value, StringComparer.OrdinalIgnoreCase, cancellationToken);
                OnReload();
            }
        }
    }
}
