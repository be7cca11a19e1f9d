/*
 * Wires database-backed configuration into a host. Each call creates one provider that both
 * registrations capture: it is added as a configuration source and registered as the singleton
 * save handler for TContext. Database changes therefore update the object configuration reads, and
 * calling twice yields two separate providers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.EntityFramework.Signals;
using Platform.Signals;

namespace Platform.EntityFramework.Configuration
{
    public static class IHostBuilderExtensions
    {
        public static IHostBuilder AddDatabaseConfiguration<TContext, TEntity>(this IHostBuilder builder)
            where TContext : DbContext
            where TEntity : class, IConfigurationOption
        {
            var provider = new DatabaseConfigurationProvider<TContext, TEntity>();
            builder.ConfigureAppConfiguration((c, b) => b.Add(new DatabaseConfigurationSource<TContext, TEntity>(provider)));
            builder.ConfigureServices((c, s) => s.AddSingleton<IDualSignalHandler<DataContextAcceptedChangesSignal<TContext>>>(provider));

            return builder;
        }
    }
}
