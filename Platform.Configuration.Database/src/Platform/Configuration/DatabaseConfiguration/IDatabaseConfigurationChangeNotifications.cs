/*
 * Lets callers trigger a reload of database configuration, optionally passing replacement values.
 */
using System.Collections.Generic;

namespace Platform.Configuration.DatabaseConfiguration {
    public interface IDatabaseConfigurationChangeNotifications {
        void RaiseReload(Dictionary<string, string>? items = null);
    }
}
