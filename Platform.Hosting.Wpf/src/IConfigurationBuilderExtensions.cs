/*
 * Builds layered configuration for a WPF host from a default-settings dictionary and command-line
 * arguments. Later sources override earlier keys, so in-memory defaults lose to JSON files, which
 * lose to user settings, environment variables and finally command-line values. The
 * HostBuilderContext overload only takes both inputs from the context properties and delegates.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Platform.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Platform.Hosting
{
    public static class IConfigurationBuilderExtensions
    {
        public static IConfigurationBuilder InitializePlatformWpfConfiguration(this IConfigurationBuilder builder, HostBuilderContext context)
        {
            // An as cast yields null when the stored value has another type, and the overload
            // below accepts null for both inputs.
            string[] arguments = context.Properties["Arguments"] as string[];
            Dictionary<string, string> defaultSettings = context.Properties["DefaultSettings"] as Dictionary<string, string>;
            return InitializePlatformWpfConfiguration(builder, defaultSettings, arguments);
        }
        public static IConfigurationBuilder InitializePlatformWpfConfiguration(this IConfigurationBuilder builder, IDictionary<string, string> settings, string[] arguments)
        {
            if (settings != null)
            {
                builder.AddInMemoryCollection(settings);
            }
            PhysicalFileProvider physicalFileProvider = null;
            String localDataPath;
            // Settings may be null, so each lookup here and below tolerates a missing dictionary.
            if (settings != null && settings.TryGetValue("App:LocalDataPath", out localDataPath))
            {
                // The folder is created first, so the user settings file below has an existing
                // directory to be read from and watched.
                if (!Directory.Exists(localDataPath))
                {
                    Directory.CreateDirectory(localDataPath);
                }
                physicalFileProvider = new PhysicalFileProvider(localDataPath);
            }
            builder.AddJsonFile("appsettings.Default.json", true, true);
            builder.AddJsonFile("appsettings.json", true, true);
            // When settings is non-null, these keys must be present because the dictionary indexer
            // is used; a null or empty name skips that file.
            if (!String.IsNullOrEmpty(settings?["App:EnvironmentName"]))
            {
                builder.AddJsonFile(("appsettings." + settings["App:EnvironmentName"] + ".json").MakeValidFileName('_'), true, true);
            }
            // This file is added even without a computer name; for example, computer name PC01
            // gives appsettings.PC01.json before MakeValidFileName is applied, and the file is
            // optional.
            builder.AddJsonFile(("appsettings." + settings?["App:ComputerName"] + ".json").MakeValidFileName('_'), true, true);
            if (!String.IsNullOrEmpty(settings?["App:TestEnvironmentName"]))
            {
                builder.AddJsonFile(("appsettings." + settings["App:TestEnvironmentName"] + ".json").MakeValidFileName('_'), true, true);
            }
            if (settings?["App:EnvironmentName"]?.IsLike("Development") == true)
            {
                builder.AddUserSecrets(System.Reflection.Assembly.GetEntryAssembly());
            }
            if (physicalFileProvider != null)
            {                
                builder.AddJsonFile(physicalFileProvider, "usersettings.json", true, true);
            }
            builder.AddEnvironmentVariables();
            if (arguments != null)
            {
                // Tokens starting with - or / are dropped, so for -Environment A=1 only A=1
                // reaches the command-line source.
                builder.AddCommandLine(arguments.Where(a => (!a.StartsWith("-")) && (!a.StartsWith("/"))).ToArray());
            }
            return builder;
        }
    }
}
