/*
 * Builds configuration without starting a host. UseConsole fills a fresh HostBuilder, its
 * DefaultSettings map becomes the lowest layer, and JSON files from the current directory override
 * that map.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting
{
    public class ConsoleHost
    {
        public static IConfiguration CreateDesignTimeConfiguration(params string[] arguments)
        {
            Dictionary<string, string> entries = (Dictionary<string, string>)Platform.Hosting.IHostBuilderExtensions.UseConsole(new HostBuilder(), arguments).Properties["DefaultSettings"];
            // appsettings.default.json is required, so Build throws when it is absent; each later
            // file overrides the earlier ones.
            return new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddInMemoryCollection(entries)
                .AddJsonFile("appsettings.default.json")
                .AddJsonFile("appsettings.json", optional: true)
                .AddJsonFile("appsettings.Development.json", optional: true)
                .Build();
        }
    }
}
