/*
 * Loads name/value settings from a SQL Server table into the configuration system and can refresh
 * them on demand. The constructor reads the connection string and table name from an earlier-built
 * configuration and joins the shared notification list. Load queries the table, while RaiseReload
 * either reruns that query or swaps in supplied values, then signals listeners. Failures on either
 * path are logged and leave the current settings in place.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using Platform.Logging;

using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace Platform.Configuration.DatabaseConfiguration {
    public class DatabaseConfigurationProvider : ConfigurationProvider, IDisposable  {
        /// <summary>
        /// Only letters, digits, underscore, dot and square brackets match, so 'dbo.[Settings]'
        /// passes while 'Config Settings' fails on the space.
        /// </summary>
        private static readonly Regex TableNamePattern = new Regex(@"^[A-Za-z0-9_\.\[\]]+$");

        private readonly bool IsEnabled;
        private readonly string ConnectionString;
        private readonly string ConfigurationTable;

        private IConfiguration Configuration;

        public DatabaseConfigurationProvider(IConfiguration configuration) {
            Configuration           = configuration;
            ConnectionString        = configuration.GetValue<string>("Database:ConnectionString",   "Data Source=.;Initial Catalog=Configuration;Integrated Security=true");
            ConfigurationTable      = configuration.GetValue<string>("Database:ConfigurationTable", "ConfigurationSettings");
            // A missing table key falls back to the default name, so loading is off only when the
            // key is present but empty.
            IsEnabled               = !string.IsNullOrEmpty(ConfigurationTable);

            DatabaseConfigurationChangeNotifications.RegisterNotifications(this);
        }

        ~DatabaseConfigurationProvider() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                DatabaseConfigurationChangeNotifications.UnregisterNotifications(this);
            }
        }

        internal void RaiseReload(Dictionary<string, string>? items = null) {
            try {
                if (items == null) {
                    Load();
                } else {
                    // Supplied values replace the whole set without touching the database, and the
                    // copy keeps lookups case-insensitive like Load.
                    Data = new Dictionary<string, string>(items, StringComparer.OrdinalIgnoreCase);
                }
                OnReload();
            } catch (Exception ex) {
                SimpleLogger.WriteLine(Configuration.GetSection("Logging"), "Reload of Configuration Database Failed: {0}\r\n{1}", ex.Message, ex.ToString());
            }
        }

        public override void Load() {
            if (!IsEnabled) {
                return;
            }

            Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try {
                // The table name is concatenated into the query text, so it is checked before any
                // connection is opened.
                if (!TableNamePattern.IsMatch(ConfigurationTable)) {
                    throw new InvalidOperationException("Invalid configuration table name: " + ConfigurationTable);
                }

                using (SqlConnection connection = new SqlConnection(ConnectionString)) {
                    using (SqlCommand command = connection.CreateCommand()) {
                        if (connection.State == ConnectionState.Closed) {
                            connection.Open();
                        }

                        command.CommandText = "SELECT Name, Value FROM " + ConfigurationTable;
                        command.CommandTimeout = 20;
                        command.CommandType = CommandType.Text;

                        using (SqlDataReader reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                string key      = reader.GetString(0);
                                // Both columns must hold non-NULL strings; otherwise GetString
                                // throws and the whole load is dropped.
                                string value    = reader.GetString(1);

                                // With the case-insensitive comparer, rows 'Foo' then 'FOO' leave
                                // one entry holding the later row's value.
                                loaded[key] = value;
                            }
                        }
                    }
                }
                // Data is swapped only after every row is read, so a failed query keeps the
                // previous settings.
                Data = loaded;
            } catch (Exception ex) {
                SimpleLogger.WriteLine(Configuration.GetSection("Logging"), "Load of Configuration Database Failed: {0}\r\n{1}", ex.Message, ex.ToString());
            }
        }
    }
}
