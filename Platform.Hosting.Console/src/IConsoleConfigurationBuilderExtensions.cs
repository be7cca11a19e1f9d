/*
 * Builds the layered configuration for a console host by adding sources to an
 * IConfigurationBuilder in a fixed order, so that each later source overrides keys from earlier
 * ones. The supplied settings dictionary is both the lowest-priority source and the place where
 * the method finds the environment, computer, test-environment and data-path values that decide
 * which optional JSON files are added. An instance name, read from arguments or environment
 * variables, adds an instance-specific variant beside most files. Environment variables and the
 * process command line come last and so win over every file.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Platform.Hosting
{
    /// <summary>
    /// <para>Provides extensions for <see cref="IConfigurationBuilder"/></para>
    /// <para>Представляет расширения для класса <see cref="IConfigurationBuilder"/></para>
    /// </summary>
    public static class IConsoleConfigurationBuilderExtensions
    {
        /// <summary>
        /// <para>Initializes the platform console configuration using the specified builder.</para>
        /// <para>Инициализирует конфигурацию консольной платформы, используя указанный строитель.</para>
        /// </summary>
        /// <param name="builder">
        /// <para>A builder.</para>
        /// <para>Строитель конфигурации.</para>
        /// </param>
        /// <seealso cref="IConfigurationBuilder"/>
        public static IConfigurationBuilder InitializePlatformConsoleConfiguration(this IConfigurationBuilder builder, IDictionary<string, string> settings, Assembly? mainAssembly = null)
        {
            // The first non-null of four lookups wins: the App:InstanceName argument, the
            // InstanceName argument, then the environment variables with those same names.
            var instanceName = CommandLineArguments.GetFirstByName("App:InstanceName") ?? CommandLineArguments.GetFirstByName("InstanceName") ?? Environment.GetEnvironmentVariable("App:InstanceName") ?? Environment.GetEnvironmentVariable("InstanceName");

            if (settings != null)
            {
                // Added first, these values are the fallback that every later source can override.
                builder.AddInMemoryCollection(settings);
            }

            if (mainAssembly != null)
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                var embeddedProvider = new EmbeddedResourceFileProvider(mainAssembly);
                // The first embedded resource whose name ends in appsettings.Default.json is used;
                // when the assembly embeds none, a file of that name is read through the builder's
                // own file provider instead.
                var appSettingsFileInfo = embeddedProvider.GetDirectoryContents(null)
                                                          .FirstOrDefault(i => i.Name.EndsWith("appsettings.Default.json"));
                if (appSettingsFileInfo == null)
                {
                    builder.AddJsonFile("appsettings.Default.json", optional: true, reloadOnChange: true);
                }
                else
                {
                    // An embedded resource cannot change while the process runs, so reload on
                    // change is off only here.
                    builder.AddJsonFile(embeddedProvider, appSettingsFileInfo.Name, optional: true, reloadOnChange: false);
                }
            }

            // Added after the default file, so its keys override the defaults.
            builder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

            if (!string.IsNullOrEmpty(instanceName))
            {
                // For example, instance name Worker2 adds appsettings.Worker2.json, which
                // overrides appsettings.json.
                builder.AddJsonFile("appsettings." + instanceName + ".json", optional: true, reloadOnChange: true);
            }

            // For example, environment Staging with instance Worker2 adds appsettings.Staging.json
            // and then appsettings.Staging.Worker2.json; only the first name passes through
            // MakeValidFileName.
            if (settings != null && settings.TryGetValue("App:EnvironmentName", out var environmentName) && !string.IsNullOrEmpty(environmentName))
            {
                builder.AddJsonFile(("appsettings." + environmentName + ".json").MakeValidFileName('_'), optional: true, reloadOnChange: true);
                if (!string.IsNullOrEmpty(instanceName))
                {
                    builder.AddJsonFile($"appsettings.{environmentName}.{instanceName}.json", optional: true, reloadOnChange: true);
                }
            }
            else
            {
                // Resetting to null also covers a key that exists with an empty value, so the
                // Development check below sees no environment at all.
                environmentName = null;
            }

            if (settings != null && settings.TryGetValue("App:ComputerName", out var computerName) && !string.IsNullOrEmpty(computerName))
            {
                builder.AddJsonFile(("appsettings." + computerName + ".json").MakeValidFileName('_'), optional: true, reloadOnChange: true);
                if (!string.IsNullOrEmpty(instanceName))
                {
                    builder.AddJsonFile($"appsettings.{computerName}.{instanceName}.json", optional: true, reloadOnChange: true);
                }
            }

            if (settings != null && settings.TryGetValue("App:TestEnvironmentName", out var testEnvironmentName) && !string.IsNullOrEmpty(testEnvironmentName))
            {
                builder.AddJsonFile(("appsettings." + testEnvironmentName + ".json").MakeValidFileName('_'), optional: true, reloadOnChange: true);
                if (!string.IsNullOrEmpty(instanceName))
                {
                    builder.AddJsonFile($"appsettings.{testEnvironmentName}.{instanceName}.json", optional: true, reloadOnChange: true);
                }
            }

            // User secrets of the entry assembly are added only when the environment name matches
            // Development through IsLike, and they override every file added before them.
            if (environmentName != null && environmentName.IsLike("Development"))
            {
                builder.AddUserSecrets(Assembly.GetEntryAssembly(), reloadOnChange: true, optional: true);
            }

            if (settings != null && settings.TryGetValue("App:SharedDataPath", out var sharedDataPath))
            {
                // PhysicalFileProvider needs its root directory to exist, so the directory is
                // created before the provider is built.
                if (!Directory.Exists(sharedDataPath))
                {
                    Directory.CreateDirectory(sharedDataPath);
                }
                var provider = new PhysicalFileProvider(sharedDataPath);
                builder.AddJsonFile(provider, "usersettings.json", optional: true, reloadOnChange: true);
                if (!string.IsNullOrEmpty(instanceName))
                {
                    builder.AddJsonFile(provider, "usersettings." + instanceName + ".json", optional: true, reloadOnChange: true);
                }
            }

            // The local path is handled after the shared one, so its usersettings files override
            // those read from the shared path.
            if (settings != null && settings.TryGetValue("App:LocalDataPath", out var localDataPath))
            {
                if (!Directory.Exists(localDataPath))
                {
                    Directory.CreateDirectory(localDataPath);
                }
                var provider = new PhysicalFileProvider(localDataPath);
                builder.AddJsonFile(provider, "usersettings.json", optional: true, reloadOnChange: true);
                if (!string.IsNullOrEmpty(instanceName))
                {
                    builder.AddJsonFile(provider, "usersettings." + instanceName + ".json", optional: true, reloadOnChange: true);
                }
            }

            // Environment variables override all files; only the command line added next ranks
            // higher.
            builder.AddEnvironmentVariables();

            // The argument array from the runtime is used, skipping the program path in the
            // first element, rather than any args passed to the host.
            var args = Environment.GetCommandLineArgs()?.Skip(1).ToArray();
            // A null array adds no command-line source.
            if (args != null)
            {
                builder.AddCommandLine(args);
            }

            return builder;
        }
    }
}
