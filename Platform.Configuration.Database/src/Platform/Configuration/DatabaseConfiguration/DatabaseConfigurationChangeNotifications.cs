/*
 * Keeps a process-wide list of live database configuration providers and passes each reload
 * request on to every one of them. Providers join when constructed and leave when disposed; the
 * list is static, so every instance of this class reaches the same providers.
 */
using System.Collections.Generic;

namespace Platform.Configuration.DatabaseConfiguration {
    public class DatabaseConfigurationChangeNotifications : IDatabaseConfigurationChangeNotifications {
        private static List<DatabaseConfigurationProvider> Providers = new List<DatabaseConfigurationProvider>();

        internal static void RegisterNotifications(DatabaseConfigurationProvider provider) {
            lock(Providers) {
                Providers.Add(provider);
            }
        }

        internal static void UnregisterNotifications(DatabaseConfigurationProvider provider) {
            lock (Providers) {
                Providers.Remove(provider);
            }
        }

        public void RaiseReload(Dictionary<string, string>? items = null) {
            DatabaseConfigurationProvider[] providers;

            lock (Providers) {
                // Copying under the lock lets the provider reloads run outside it, so a
                // registration during a reload neither waits on the loop nor changes it.
                providers = Providers.ToArray();
            }
            foreach (DatabaseConfigurationProvider provider in providers) {
                provider.RaiseReload(items);
            }
        }
    }
}
