/*
 * Creates PlatformHostBuilder instances. It also assembles a configuration without running any
 * host, from the builder's default settings and JSON files in the working directory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace Platform.Hosting
{
    public class PlatformHost
    {
        public static PlatformHostBuilder CreateBuilder(params string[] arguments)
           => new PlatformHostBuilder(arguments);

        public static IConfiguration CreateDesignTimeConfiguration()
        {
            // A builder is created only to read its DefaultSettings. Here appsettings.default.json
            // is required, the Development file is always added, and no environment variables or
            // command line are read.
            var defaultSettings = (Dictionary<string, string>)CreateBuilder().Properties["DefaultSettings"];
            IConfiguration configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddInMemoryCollection(defaultSettings!)
                .AddJsonFile("appsettings.default.json")
                .AddJsonFile("appsettings.json", optional: true)
                .AddJsonFile("appsettings.Development.json", optional: true)
                .Build();
            return configuration;
        }

    }
}
