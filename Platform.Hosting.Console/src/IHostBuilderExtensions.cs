/*
 * Host builder extensions that prepare a console app to run as a plain process, a Windows service
 * or a systemd unit. UsePlatformConsoleSettings writes logging defaults and facts about the entry
 * assembly, environment, folders and process into the DefaultSettings dictionary held in the
 * builder properties. When the host is built, UsePlatformConsoleConfiguration feeds that same
 * dictionary and the Arguments property into the configuration pipeline. Both read
 * Properties["Arguments"] and Properties["DefaultSettings"], so those entries must already exist.
 * The logging and lifetime methods only register delegates or service integrations and return the
 * builder for chaining.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Extensions;
using Platform.Logging;
using Platform.Services.Abstract;

namespace Platform.Hosting
{
    public static class IHostBuilderExtensions
    {
        #region Initialization
        /// <summary>
        /// The dictionary reference is captured now, but the delegate reads it only when the host
        /// builds. Entries that UsePlatformConsoleSettings writes into the same dictionary, before
        /// or after this call, therefore still reach the configuration.
        /// </summary>
        public static IHostBuilder UsePlatformConsoleConfiguration(this IHostBuilder hostBuilder)
        {
            var arguments = hostBuilder.Properties["Arguments"] as string[];
            var defaultSettings = hostBuilder.Properties["DefaultSettings"] as Dictionary<string, string>;
            hostBuilder
                .ConfigureAppConfiguration((builder) =>
                {
                    builder.InitializePlatformConsoleConfiguration(defaultSettings, arguments);
                });
            return hostBuilder;
        }

        /// <summary>
        /// Registers a delegate that passes the logging builder and context to
        /// InitializePlatformConsoleLogging when the host builds.
        /// </summary>
        public static IHostBuilder UsePlatformConsoleLogging(this IHostBuilder hostBuilder)
        {
            hostBuilder
               .ConfigureLogging((context, services) =>
               {
                   services.InitializePlatformConsoleLogging(context);
               });
            return hostBuilder;
        }

        public static IHostBuilder UsePlatformConsoleLifetime(this IHostBuilder builder)
        {
            // Service integration is tried for each OS. Any exception is written to
            // SimpleFileLogger and swallowed, so setup continues and the builder is still returned
            // for chaining.
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    builder.UseWindowsService();
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    builder.UseSystemd();
                }
            }
            catch (Exception ex)
            {
                SimpleFileLogger.WriteLine("Failed to initialize as service: " + ex.Message + "\r\n" + ex.StackTrace);
            }
            return builder;
        }
            #endregion
        #region Settings

        /// <summary>
        /// NoInlining keeps this method as its own frame, so Assembly.GetCallingAssembly below
        /// resolves to the assembly that called this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IHostBuilder UsePlatformConsoleSettings(this IHostBuilder builder, Assembly assembly)
        {
            var arguments = builder.Properties["Arguments"] as string[];
            var defaultSettings = builder.Properties["DefaultSettings"] as Dictionary<string, string>;
            // settings is the same dictionary object as the DefaultSettings property, so every
            // write below is visible to anything holding that property. If the property is not a
            // Dictionary<string, string>, settings is null and the first write throws.
            var settings = defaultSettings;
            settings["Logging:IncludeScopes"] = "false";
            settings["Logging:LogLevel:Default"] = "Information";
            settings["Logging:Http:IsEnabled"] = "false";
            settings["Logging:Database:IsEnabled"] = "false";
            settings["Logging:Database:RetentionInDays"] = "0";
            settings["Logging:Debug:IsEnabled"] = "true";
            settings["Logging:Console:IsEnabled"] = "true";
            settings["Logging:Interactive:IsEnabled"] = "false";
            settings["Logging:File:IsEnabled"] = "true";
            // Falls back from the given assembly to the entry assembly, then to the caller's
            // assembly.
            var entryAssembly = assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            var assemblyName = entryAssembly.GetName();
            var version = assemblyName.Version ?? new Version();
            var assemblyPath = Path.GetFullPath(entryAssembly.Location).MakeValidFilePath('_');
            var assemblyFileName = Path.GetFileNameWithoutExtension(assemblyPath).MakeValidFileName('_');
            var assemblyCompany = (entryAssembly.GetCustomAttribute<AssemblyCompanyAttribute>())?.Company;
            var assemblyProduct = (entryAssembly.GetCustomAttribute<AssemblyProductAttribute>())?.Product;
            var assemblyTitle = (entryAssembly.GetCustomAttribute<AssemblyTitleAttribute>())?.Title;
            var assemblyDescription = (entryAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>())?.Description;
            var companyName = assemblyCompany ?? "";
            var productName = assemblyProduct ?? assemblyName.Name ?? "";
            var applicationName = assemblyName.Name;
            var serviceDisplayName = (assemblyTitle ?? productName + " v{version}").Replace("{version}", version.ToString());
            var serviceDescription = (assemblyDescription ?? productName + " v{version}").Replace("{version}", version.ToString());
            // Each argument that follows one matching -Environment by IsLike sets or clears a
            // process environment variable before the reads below. For example, "X=1" sets X to 1,
            // "X" clears X, and "X=1=2" splits into three parts and is ignored. Starting at 1
            // pairs each argument with the one before it, and a null arguments array throws here.
            for (int i = 1; i < arguments.Length; i++)
            {
                if (arguments[i - 1].IsLike("-Environment"))
                {
                    var argParts = arguments[i].Split('=');
                    if (argParts.Length == 2)
                    {
                        Environment.SetEnvironmentVariable(argParts[0], argParts[1], EnvironmentVariableTarget.Process);
                    }
                    if (argParts.Length == 1)
                    {
                        Environment.SetEnvironmentVariable(argParts[0], null, EnvironmentVariableTarget.Process);
                    }
                }
            }
            // These reads come after the loop, so -Environment overrides take effect here.
            var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            var testEnvironmentName = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");
            var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            var hostName = Environment.GetEnvironmentVariable("LocalHostname");
            var instanceName = Environment.GetEnvironmentVariable("LocalInstanceName");
            // LocalHostname wins; when it is unset or empty, the host name falls back to
            // COMPUTERNAME.
            if (string.IsNullOrEmpty(hostName))
            {
                hostName = computerName;
            }
            // Each folder is a special folder plus company and product subfolders. LocalDataPath
            // later becomes the root for usersettings.json in the configuration pipeline.
            var localDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName.MakeValidFilePath('_'), productName.MakeValidFilePath('_'));
            var sharedDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName.MakeValidFilePath('_'), productName.MakeValidFilePath('_'));
            var personalDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), companyName.MakeValidFilePath('_'), productName.MakeValidFilePath('_'));
            var commonDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), companyName.MakeValidFilePath('_'), productName.MakeValidFilePath('_'));
            var loggingPath = Path.Combine(commonDocuments, "Logging");
            settings["Logging:Path"] = loggingPath;
            settings["Logging:File:Path"] = loggingPath;
            settings["App:FilePath"] = assemblyPath;
            settings["App:FileName"] = assemblyFileName;
            settings["App:Version"] = version.ToString();
            settings["App:EnvironmentName"] = environmentName;
            settings["App:TestEnvironmentName"] = testEnvironmentName;
            settings["App:ComputerName"] = computerName;
            settings["App:LocalDataPath"] = localDataPath;
            settings["App:SharedDataPath"] = sharedDataPath;
            settings["App:PersonalDocuments"] = personalDocuments;
            settings["App:CommonDocuments"] = commonDocuments;
            settings["App:ApplicationName"] = applicationName;
            settings["App:CompanyName"] = companyName;
            settings["App:ProductName"] = productName;
            settings["App:OSServiceDescription"] = serviceDescription;
            settings["App:OSServiceDisplayName"] = serviceDisplayName;
            settings["App:OSServiceName"] = applicationName;
            settings["App:ServiceName"] = applicationName;
            settings["App:HostName"] = hostName;
            // InstanceName is written only when the variable is set, so an earlier value in the
            // dictionary survives an empty variable.
            if (!string.IsNullOrEmpty(instanceName))
            {
                settings["App:InstanceName"] = instanceName;
            }
            // This is the process executable, which need not be the entry assembly path stored in
            // App:FilePath.
            string startupPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string startupDirectory = Path.GetDirectoryName(startupPath);
            // Redirected standard input is taken to mean running as a service, and then
            // ContentDirectory is the executable's folder instead of the working directory.
            bool isService = Console.IsInputRedirected;
            settings["App:ApplicationExecutable"] = startupPath;
            settings["App:ApplicationDirectory"] = startupDirectory;
            settings["App:StartupDirectory"] = Directory.GetCurrentDirectory();
            settings["App:ContentDirectory"] = isService ? startupDirectory : Directory.GetCurrentDirectory();
            settings["App:IsService"] = isService ? "true" : "false";
            // Only Linux and Windows set App:OSPlatform; on any other system an existing value
            // stays.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                settings["App:OSPlatform"] = "Linux";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                settings["App:OSPlatform"] = "Windows";
            }
            return builder;
        }
        #endregion
        #region Services
        #endregion
    }
}
