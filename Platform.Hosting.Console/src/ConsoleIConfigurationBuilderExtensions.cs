/*
 * Builds the console configuration as a stack of sources in which each source added later
 * overrides the same keys from earlier ones. The order runs from the in-memory default settings,
 * through the embedded or on-disk appsettings.Default.json, appsettings.json and the environment-,
 * computer- and test-specific files, to user secrets in Development and the usersettings files in
 * the shared and local data folders. Environment variables come next and the command line last.
 * Most file names get an instance-specific variant added right after them, so instance files win
 * over their general counterparts.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using System.Reflection;
using System.Runtime.InteropServices;
using Platform.Hosting.Configuration;

namespace Platform.Hosting
{
    public static class ConsoleIConfigurationBuilderExtensions
    {
        public static IConfigurationBuilder InitializePlatformConsoleConfiguration(this IConfigurationBuilder builder, DefaultSettingsConfigurationSource settings, Assembly mainAssembly = null)
        {
            // The instance name is read from the raw command line or the environment before any
            // configuration exists; the first non-null of the four lookups wins, so an
            // App:InstanceName argument beats an InstanceName one.
            var instanceName = CommandLineArguments.GetFirstByName("App:InstanceName") ?? CommandLineArguments.GetFirstByName("InstanceName") ?? Environment.GetEnvironmentVariable("App:InstanceName") ?? Environment.GetEnvironmentVariable("InstanceName");

            if (settings != null)
                builder.Add(settings);

            if (mainAssembly != null)
            {
                var provider = new EmbeddedResourceFileProvider(mainAssembly);
                // The embedded file is matched by name suffix, in any case (design-time reads
                // appsettings.default.json), because embedded resource names carry a namespace
                // prefix; the first match is used.
                var defaultSettingsFile = provider.GetDirectoryContents(null).FirstOrDefault(i => i.Name.EndsWith("appsettings.Default.json", StringComparison.OrdinalIgnoreCase));
                // Without an embedded copy the file is read from disk, is optional and reloads on
                // change; the embedded copy never reloads.
                if (defaultSettingsFile == null)
                    builder.AddJsonFile("appsettings.Default.json", true, true);
                else
                    builder.AddJsonFile(provider, defaultSettingsFile.Name, true, false);
            }

            builder.AddJsonFile("appsettings.json", true, true);
            if (!string.IsNullOrEmpty(instanceName))
                builder.AddJsonFile("appsettings." + instanceName + ".json", true, true);

            string environmentName = null;
            // These names are read only from the default settings source, so values set in the
            // JSON files added above do not change which files load here.
            if (settings?.TryGet("App:EnvironmentName", out environmentName) == true && !string.IsNullOrEmpty(environmentName))
            {
                builder.AddJsonFile(("appsettings." + environmentName + ".json").MakeValidFileName('_'), true, true);
                if (!string.IsNullOrEmpty(instanceName))
                    builder.AddJsonFile($"appsettings.{environmentName}.{instanceName}.json", true, true);
            }
            else
                environmentName = null;

            string computerName = null;
            if (settings?.TryGet("App:ComputerName", out computerName) == true && !string.IsNullOrEmpty(computerName))
            {
                builder.AddJsonFile(("appsettings." + computerName + ".json").MakeValidFileName('_'), true, true);
                if (!string.IsNullOrEmpty(instanceName))
                    builder.AddJsonFile($"appsettings.{computerName}.{instanceName}.json", true, true);
            }

            string testEnvironmentName = null;
            if (settings?.TryGet("App:TestEnvironmentName", out testEnvironmentName) == true && !string.IsNullOrEmpty(testEnvironmentName))
            {
                builder.AddJsonFile(("appsettings." + testEnvironmentName + ".json").MakeValidFileName('_'), true, true);
                if (!string.IsNullOrEmpty(instanceName))
                    builder.AddJsonFile($"appsettings.{testEnvironmentName}.{instanceName}.json", true, true);
            }

            // User secrets of the entry assembly are added only when the environment name matches
            // Development through IsLike.
            if (environmentName != null && environmentName.IsLike("Development"))
                builder.AddUserSecrets(Assembly.GetEntryAssembly(), true, true);

            // Loads the storage path
            string sharedDataPath = null;
            if (settings?.TryGet("App:SharedDataPath", out sharedDataPath) == true)
            {
                // The folder is created first because PhysicalFileProvider needs an existing root
                // directory.
                if (!Directory.Exists(sharedDataPath))
                    Directory.CreateDirectory(sharedDataPath);

                var fileProvider = new PhysicalFileProvider(sharedDataPath);
                builder.AddJsonFile(fileProvider, "usersettings.json", true, true);

                if (!string.IsNullOrEmpty(instanceName))
                    builder.AddJsonFile(fileProvider, "usersettings." + instanceName + ".json", true, true);
            }

            string localDataPath = null;
            if (settings?.TryGet("App:LocalDataPath", out localDataPath) == true)
            {
                if (!Directory.Exists(localDataPath))
                    Directory.CreateDirectory(localDataPath);

                var fileProvider = new PhysicalFileProvider(localDataPath);
                // Added after the shared folder's files, so the local data path's usersettings
                // override the shared ones.
                builder.AddJsonFile(fileProvider, "usersettings.json", true, true);
                if (!string.IsNullOrEmpty(instanceName))
                    builder.AddJsonFile(fileProvider, "usersettings." + instanceName + ".json", true, true);
            }
            // Environment variables and then the command line are added last, so they override
            // every file above.
            builder.AddEnvironmentVariables();

            // GetCommandLineArgs includes the executable path as its first element; it is left
            // out, as a path starting with '/' would read as a key and take the next argument.
            var args = Environment.GetCommandLineArgs();
            if (args != null)
                builder.AddCommandLine(args.Skip(1).ToArray());

            return builder;
        }
    }
}
