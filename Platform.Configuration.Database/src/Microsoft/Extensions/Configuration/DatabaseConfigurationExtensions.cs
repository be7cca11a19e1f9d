/*
 * Hooks database-backed settings into a configuration builder and registers the service that lets
 * application code force those settings to reload.
 */
using Microsoft.Extensions.DependencyInjection;

using Platform.Configuration.DatabaseConfiguration;


namespace Microsoft.Extensions.Configuration {
    public static class DatabaseConfigurationExtensions {
        public static IConfigurationBuilder AddDatabaseConfiguration(this IConfigurationBuilder builder) {
            // Build() snapshots only the sources added so far, so the database connection settings
            // must be configured before this call.
            builder.Add(new DatabaseConfigurationSource(builder.Build()));
            return builder;
        }

        public static IServiceCollection AddDatabaseConfigurationChangeNotification(this IServiceCollection collection) {
            collection.AddSingleton<IDatabaseConfigurationChangeNotifications, DatabaseConfigurationChangeNotifications>();
            return collection;
        }
    }
}
