using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.IO;

namespace Platform.Hosting
{
    /// <summary>
    /// Entry points for building configuration outside a running host, such as in a designer.
    /// </summary>
    public class WpfHost
    {
        public static IConfiguration CreateDesignTimeConfiguration()
        {
            // UseWpf must put a Dictionary<string,string> under "DefaultSettings", otherwise the
            // cast throws.
            Dictionary<String, String> settings = (Dictionary<String, String>)new HostBuilder().UseWpf().Properties["DefaultSettings"];
            var settingsBuilder = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory());
            settingsBuilder.AddInMemoryCollection(settings);
            // This file is required here, unlike in the runtime path, so design-time configuration
            // fails without it.
            settingsBuilder.AddJsonFile("appsettings.default.json");
            settingsBuilder.AddJsonFile("appsettings.json", true);    // ignore default settings because not required to create, inherited and replaced by other *.json files if present
            settingsBuilder.AddJsonFile("appsettings.Development.json", true);    // ignore default settings because not required to create, inherited and replaced by other *.json files if present
            IConfiguration configuration = settingsBuilder.Build();
            return configuration;
        }
    }
}
