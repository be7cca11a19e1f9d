using System;
using Microsoft.Extensions.Configuration;
using Platform.EntityFramework;

namespace Microsoft.Extensions.Configuration
{
    /// <summary>
    /// Extension methods for configurations. Provides methods for retrieving data from configurations.
    /// </summary>
    public static class IConfigurationExtensions
    {
        /// <summary>
        /// Gets the database options from the IConfiguration for the given section.
        /// </summary>
        /// <param name="configuration">The IConfiguration from which to retrieve the options.</param>
        /// <param name="section">The specific section of the configuration.</param>
        public static DatabaseOptions GetDatabaseOptions(this IConfiguration configuration, string section)
        {
            // A missing or empty section binds to null, so a fresh DatabaseOptions is used and the
            // App-level fallbacks below still apply.
            var options = configuration.GetSection(section).Get<DatabaseOptions>() ?? new DatabaseOptions();

            options.ServiceName = options.ServiceName ?? configuration.GetValue<string>("App:ServiceName", null);
            // Only values left null by the section are filled; HostName alone falls back to the
            // machine name, so ServiceName and InstanceName may still be null.
            options.HostName = options.HostName ?? configuration.GetValue<string>("App:HostName", Environment.MachineName);
            options.InstanceName = options.InstanceName ?? configuration.GetValue<string>("App:InstanceName", null);

            return options;
        }
    }
}
