/*
 * Builds the layered configuration for a WPF host from the settings dictionary, optional JSON
 * files, user secrets, environment variables and the command line. Sources are added from lowest
 * to highest priority, because a later source overrides any key an earlier one also defines. Which
 * files get added depends on the App:* keys in the settings dictionary, such as the environment
 * name, computer name and data paths. Every JSON file is optional, so a missing file adds nothing
 * rather than failing the build.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.FileProviders;
using Platform.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Platform.Hosting;

public static class IWpfConfigurationBuilderExtensions
{
    public static IConfigurationBuilder InitializePlatformWpfConfiguration(this IConfigurationBuilder builder, IDictionary<string, string>? settings, Assembly mainAssembly)
    {
        var instanceName = CommandLineArguments.GetFirstByName("App:InstanceName") ?? CommandLineArguments.GetFirstByName("InstanceName") ?? Environment.GetEnvironmentVariable("App:InstanceName") ?? Environment.GetEnvironmentVariable("InstanceName");

        // The defaults go in first, so every file, environment variable or argument added below
        // can override them.
        if (settings != null)
            builder.AddInMemoryCollection(settings);

        if (mainAssembly != null)
        {
            var embeddedProvider = new EmbeddedResourceFileProvider(mainAssembly);
            // Embedded resource names can carry a namespace prefix, so the match is on the name's
            // ending rather than on equality.
            var firstAppsettings = embeddedProvider.GetDirectoryContents(null).FirstOrDefault(i => i.Name.EndsWith("appsettings.Default.json"));
            // If the assembly has no embedded defaults, a loose appsettings.Default.json on disk
            // is used and reloaded on change; the embedded copy is never watched.
            if (firstAppsettings == null)
                builder.AddJsonFile($"appsettings.Default.json", true, true);
            else
                builder.AddJsonFile(embeddedProvider, firstAppsettings.Name, true, false);
        }

        builder.AddJsonFile($"appsettings.json", true, true);

        string? environmentName = null;

        // An empty or missing name leaves environmentName null, so the Development check below
        // only fires for a real value.
        if (settings != null && settings.TryGetValue("App:EnvironmentName", out environmentName) && !string.IsNullOrEmpty(environmentName))
            builder.AddJsonFile($"appsettings.{environmentName}.json".MakeValidFileName('_'), true, true);
        else
            environmentName = null;

        string? computerName = null;

        if (settings != null && settings.TryGetValue("App:ComputerName", out computerName) && !string.IsNullOrEmpty(computerName))
            builder.AddJsonFile($"appsettings.{computerName}.json".MakeValidFileName('_'), true, true);

        string? testEnvironmentName = null;

        if (settings != null && settings.TryGetValue("App:TestEnvironmentName", out testEnvironmentName) && !string.IsNullOrEmpty(testEnvironmentName))
            builder.AddJsonFile($"appsettings.{testEnvironmentName}.json".MakeValidFileName('_'), true, true);

        if (environmentName != null && environmentName.IsLike("Development"))
            builder.AddUserSecrets(Assembly.GetEntryAssembly()!, true, true);

        string? localDataPath = null;

        // The folder is created if missing, so PhysicalFileProvider gets an existing root.
        if (settings != null && settings.TryGetValue("App:LocalDataPath", out localDataPath))
        {
            if (!Directory.Exists(localDataPath))
                Directory.CreateDirectory(localDataPath);

            var localProvider = new PhysicalFileProvider(localDataPath);

            builder.AddJsonFile(localProvider, "usersettings.json", true, true);
        }

        string? sharedDataPath = null;

        if (settings != null && settings.TryGetValue("App:SharedDataPath", out sharedDataPath))
        {
            if (!Directory.Exists(sharedDataPath))
                Directory.CreateDirectory(sharedDataPath);

            var sharedProvider = new PhysicalFileProvider(sharedDataPath);

            // The shared usersettings.json is added after the local one, so shared values override
            // per-user values for the same key.
            builder.AddJsonFile(sharedProvider, "usersettings.json", true, true);
        }

        builder.AddEnvironmentVariables();

        var args = Environment.GetCommandLineArgs();

        if (args != null)
            builder.AddCommandLine(args.Where(a => !a.StartsWith("-") && !a.StartsWith("/")).ToArray());

        return builder;
    }
}
