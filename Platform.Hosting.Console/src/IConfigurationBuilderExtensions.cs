/*
 * Layers a console application's configuration sources onto an IConfigurationBuilder from a map of
 * default settings and the command-line arguments. The order is: the map, then
 * appsettings.Default.json and appsettings.json, then files named after the environment, computer
 * and test-environment values, then user secrets in Development, then usersettings.json under the
 * local data folder, then environment variables, then the filtered arguments. Each later provider
 * overrides the earlier ones. The context overload takes the map and the arguments from the host
 * builder context properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Platform.Extensions;

namespace Platform.Hosting
{
    public static class IConfigurationBuilderExtensions
    {
        public static IConfigurationBuilder InitializePlatformConsoleConfiguration(this IConfigurationBuilder builder, IDictionary<string, string> settings, string[] arguments)
        {
            // A null settings map skips the in-memory layer; the lookups below then read an empty
            // map whose keys hold null.
            if (settings != null)
            {
                builder.AddInMemoryCollection(settings);
            }
            // A supplied map must hold the EnvironmentName, ComputerName and TestEnvironmentName
            // keys, because the indexers below throw KeyNotFoundException otherwise; the
            // substitute map built for null gives all three keys null values.
            settings = settings ?? new Dictionary<string, string> { ["App:EnvironmentName"] = null, ["App:ComputerName"] = null, ["App:TestEnvironmentName"] = null };
            PhysicalFileProvider userSettingsProvider = null;
            // usersettings.json is read only when the map has App:LocalDataPath, and that folder
            // is created first if it does not exist.
            if (settings.TryGetValue("App:LocalDataPath", out var localDataPath))
            {
                if (!Directory.Exists(localDataPath))
                {
                    Directory.CreateDirectory(localDataPath);
                }
                userSettingsProvider = new PhysicalFileProvider(localDataPath);
            }
            builder
                 .AddJsonFile("appsettings.Default.json", optional: true, reloadOnChange: true)
                 .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
            if (!string.IsNullOrEmpty(settings["App:EnvironmentName"]))
            {
                builder.AddJsonFile(("appsettings." + settings["App:EnvironmentName"] + ".json").MakeValidFileName('_'), optional: true, reloadOnChange: true);
            }
            // The computer-specific file is added without the emptiness check that the other two
            // names get.
            builder.AddJsonFile(("appsettings." + settings["App:ComputerName"] + ".json").MakeValidFileName('_'), optional: true, reloadOnChange: true);
            if (!string.IsNullOrEmpty(settings["App:TestEnvironmentName"]))
            {
                builder.AddJsonFile(("appsettings." + settings["App:TestEnvironmentName"] + ".json").MakeValidFileName('_'), optional: true, reloadOnChange: true);
            }
            // The null check keeps IsLike from being called on null; the secrets are looked up for
            // the entry assembly.
            if (settings["App:EnvironmentName"] != null && settings["App:EnvironmentName"].IsLike("Development"))
            {
                builder
                        .AddUserSecrets(Assembly.GetEntryAssembly());
            }
            if (userSettingsProvider != null)
            {
                builder
                    .AddJsonFile(userSettingsProvider, "usersettings.json", optional: true, reloadOnChange: true);
            }
            builder
                .AddEnvironmentVariables();
            if (arguments != null)
            {
                builder
                    .AddCommandLine(arguments.Where(a => !(a.StartsWith("-") || a.StartsWith("/"))).ToArray());
            }
            return builder;
        }

        /// <summary>
        /// A missing Arguments or DefaultSettings entry throws KeyNotFoundException; a value of
        /// another type becomes null and takes the null paths above.
        /// </summary>
        public static IConfigurationBuilder InitializePlatformConsoleConfiguration(this IConfigurationBuilder builder, HostBuilderContext context)
        {
            var arguments = context.Properties["Arguments"] as string[];
            var defaultSettings = context.Properties["DefaultSettings"] as Dictionary<string, string>;
            return builder.InitializePlatformConsoleConfiguration(defaultSettings, arguments);
        }
    }
}
