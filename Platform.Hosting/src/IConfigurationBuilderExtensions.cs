/*
 * Layers configuration sources in a fixed order, with each later source overriding earlier keys.
 * The order is: default settings in memory, optional reloadable JSON files chosen by environment
 * and machine name, user secrets in Development, a usersettings.json in the local data folder,
 * environment variables, and finally command-line values. The HostBuilderContext overload pulls
 * the arguments and default settings from the builder's Properties.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Platform.Hosting
{
    public static class IConfigurationBuilderExtensions
    {
        public static IConfigurationBuilder InitializePlatformConfiguration(this IConfigurationBuilder builder, IDictionary<string, string> settings, string[] arguments)
        {
            if (settings != null)
            {
                builder.AddInMemoryCollection(settings);
            }
            PhysicalFileProvider? fileProvider = null;
            // The local data folder is created if missing so that a PhysicalFileProvider can be
            // rooted there for usersettings.json.
            if (settings != null && settings.TryGetValue("App:LocalDataPath", out var localDataPath))
            {
                if (!Directory.Exists(localDataPath))
                {
                    Directory.CreateDirectory(localDataPath);
                }
                fileProvider = new PhysicalFileProvider(localDataPath);
            }
            builder.AddJsonFile("appsettings.Default.json", true, true);
            builder.AddJsonFile("appsettings.json", true, true);
            if (!string.IsNullOrEmpty(settings?["App:EnvironmentName"]))
            {
                builder.AddJsonFile(("appsettings." + settings["App:EnvironmentName"] + ".json").MakeValidFileName(), true, true);
            }
            // Example: with App:ComputerName SRV01 this adds appsettings.SRV01.json, after the
            // environment file, so machine values win.
            builder.AddJsonFile(("appsettings." + settings?["App:ComputerName"] + ".json").MakeValidFileName(), true, true);
            if (!string.IsNullOrEmpty(settings?["App:TestEnvironmentName"]))
            {
                builder.AddJsonFile(("appsettings." + settings["App:TestEnvironmentName"] + ".json").MakeValidFileName(), true, true);
            }
            if (settings?["App:EnvironmentName"]?.IsLike("Development") == true)
            {
                builder.AddUserSecrets(Assembly.GetEntryAssembly()!);
            }
            if (fileProvider != null)
            {
                builder.AddJsonFile(fileProvider, "usersettings.json", true, true);
            }
            builder.AddEnvironmentVariables();
            if (arguments != null)
            {
                // Arguments starting with - or / are flags for HostRunner and are dropped. Only
                // forms such as Key=Value reach configuration, so --Key=Value is dropped too.
                builder.AddCommandLine(arguments.Where(a => !a.StartsWith("-") && !a.StartsWith("/")).ToArray());
            }
            return builder;
        }

        public static IConfigurationBuilder InitializePlatformConfiguration(this IConfigurationBuilder builder, HostBuilderContext context)
        {
            var arguments = context.Properties["Arguments"] as string[];
            var settings = (context.Properties["DefaultSettings"] as Dictionary<string, string>)!;
            return InitializePlatformConfiguration(builder, settings, arguments!);
        }
    }
}
