/*
 * Wires a WPF Application to a generic host and prepares the default settings that host
 * configuration is built from. UsePlatformWpfSettings writes application, path, environment and
 * logging values into the DefaultSettings dictionary kept in the builder properties, and it
 * applies -Environment overrides to process variables. UsePlatformWpfConfiguration hands that same
 * dictionary and the arguments to the configuration builder, which reads them only when the host
 * is built. Build<TWindow> then builds the host, shows the resolved window on startup, and stops
 * and disposes the host on exit.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

namespace Platform.Hosting
{
    public static class IHostBuilderExtensions
    {
        public static IHost Build<TWindow>(this IHostBuilder builder, System.Windows.Application app) where TWindow : Window
        {
            IHost host = builder.Build();
            // TWindow must be registered with the service container; otherwise GetRequiredService
            // throws when the application starts.
            app.Startup += (sender, args) => host.Services.GetRequiredService<TWindow>().Show();
            app.Exit += (sender, args) =>
            {
                // StopAsync runs on a pool thread and is waited for before Dispose runs.
                Task.Run(() => host.StopAsync()).GetAwaiter().GetResult();
                host?.Dispose();
            };
            // The host is only built here, not started, and the returned instance is the one the
            // Exit handler stops.
            return host;
        }
        public static IHostBuilder UsePlatformWpfConfiguration(this IHostBuilder hostBuilder)
        {
            string[] arguments = hostBuilder.Properties["Arguments"] as string[];
            Dictionary<string, string> settings = hostBuilder.Properties["DefaultSettings"] as Dictionary<string, string>;
            // The lambda runs at host build time but captures the dictionary instance, so keys
            // that UsePlatformWpfSettings writes into it later are still read.
            hostBuilder.ConfigureAppConfiguration(builder => { builder.InitializePlatformWpfConfiguration(settings, arguments); });
            return hostBuilder;
        }
        public static IHostBuilder UsePlatformWpfLogging(this IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureLogging((context, services) => services.InitializePlatformWpfLogging(context));
            return hostBuilder;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]  // needed when default settings are loaded as a resource from an assembly
        public static IHostBuilder UsePlatformWpfSettings(this IHostBuilder builder, System.Reflection.Assembly assembly = null)
        {
            // Both properties must already hold a string array and a Dictionary<string, string>; a
            // missing key or a null value makes the lookups or writes below throw.
            string[] arguments = builder.Properties["Arguments"] as string[];
            Dictionary<string, string> settings = builder.Properties["DefaultSettings"] as Dictionary<string, string>;
            // disabled by default
            settings[@"Logging:IncludeScopes"] = "false";
            settings[@"Logging:LogLevel:Default"] = "Information";
            // configure console, debug, file
            settings[@"Logging:Http:IsEnabled"] = "false";
            settings[@"Logging:Database:IsEnabled"] = "false";
            settings[@"Logging:Database:RetentionInDays"] = "0";
            settings[@"Logging:Debug:IsEnabled"] = "true";
            settings[@"Logging:Console:IsEnabled"] = "true";
            settings[@"Logging:Interactive:IsEnabled"] = "false";
            settings[@"Logging:File:IsEnabled"] = "true";
            // An explicit assembly wins. Otherwise the entry assembly is used, and when that is
            // null, the assembly of the method that called this one.
            var entryAssembly = assembly ?? System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetCallingAssembly();
            var name = entryAssembly.GetName();
            // Without a version the value becomes 0.0, so the {version} placeholders are still
            // replaced.
            var productVersion = name.Version ?? new Version();
            string companyName = entryAssembly.GetCustomAttribute<System.Reflection.AssemblyCompanyAttribute>()?.Company;
            string productName = entryAssembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product;
            string displayName = entryAssembly.GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>()?.Title;
            string description = entryAssembly.GetCustomAttribute<System.Reflection.AssemblyDescriptionAttribute>()?.Description;
            string fallbackCompanyName = companyName ?? "";
            // The product name falls back to the assembly simple name and then to an empty string.
            string fallbackProductName = productName ?? name.Name ?? "";
            string fallbackAssemblyName = name.Name;
            string fallbackDisplayName = (displayName ?? (fallbackProductName + " v{version}")).Replace("{version}", productVersion.ToString());
            if (description == null)
            {
                description = fallbackProductName + " v{version}";
            }
            string fallbackDescription = description.Replace("{version}", productVersion.ToString());
            // The loop starts at 1 so that each token is checked against the one before it.
            // -Environment NAME=value sets a process variable, -Environment NAME removes it, and a
            // value containing another = is ignored because it splits into more than two parts.
            // This runs before the reads below, so overrides reach them and also the later
            // environment-variable configuration source.
            for (int index = 1; index < arguments.Length; index++)
            {
                if (arguments[index - 1].IsLike("-Environment"))
                {
                    String[] parts = arguments[index].Split('=');
                    if (parts.Length == 2)
                    {
                        Environment.SetEnvironmentVariable(parts[0], parts[1], EnvironmentVariableTarget.Process);
                    }
                    if (parts.Length == 1)
                    {
                        Environment.SetEnvironmentVariable(parts[0], null, EnvironmentVariableTarget.Process);
                    }
                }
            }
            // read other environment
            var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            var testEnvironmentName = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");
            var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            var instanceName = Environment.GetEnvironmentVariable("LocalInstanceName");
            var hostName = Environment.GetEnvironmentVariable("LocalHostname");
            // LocalHostname sets the host name only when non-empty; otherwise COMPUTERNAME is
            // used, which may itself be null.
            if (String.IsNullOrEmpty(hostName))
            {
                hostName = computerName;
            }
            // calculate required folder paths
            var localDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fallbackCompanyName.MakeValidFilePath('_'), fallbackProductName.MakeValidFilePath('_'));
            var sharedDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), fallbackCompanyName.MakeValidFilePath('_'), fallbackProductName.MakeValidFilePath('_'));
            var myDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fallbackCompanyName.MakeValidFilePath('_'), fallbackProductName.MakeValidFilePath('_'));
            var commonDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), fallbackCompanyName.MakeValidFilePath('_'), fallbackProductName.MakeValidFilePath('_'));
            // Both logging path keys point at the same Logging subfolder under the shared
            // documents folder.
            var logFolderPath = Path.Combine(commonDocuments, "Logging");
            settings[@"Logging:Path"] = logFolderPath;
            settings[@"Logging:File:Path"] = logFolderPath;
            settings["App:Version"] = productVersion.ToString();
            // These values may be stored as null. The configuration code then skips the matching
            // environment file and, for the environment name, the user-secrets check.
            settings[@"App:EnvironmentName"] = environmentName;
            settings[@"App:TestEnvironmentName"] = testEnvironmentName;
            settings[@"App:ComputerName"] = computerName;
            // The configuration code creates this folder when needed and reads usersettings.json
            // from it.
            settings[@"App:LocalDataPath"] = localDataPath;
            settings[@"App:SharedDataPath"] = sharedDataPath;
            settings[@"App:PersonalDocuments"] = myDocuments;
            settings[@"App:CommonDocuments"] = commonDocuments;
            settings[@"App:ApplicationName"] = fallbackAssemblyName;
            settings[@"App:CompanyName"] = fallbackCompanyName;
            settings[@"App:ProductName"] = fallbackProductName;
            settings[@"App:OSServiceDescription"] = fallbackDescription;
            settings[@"App:OSServiceDisplayName"] = fallbackDisplayName;
            settings[@"App:OSServiceName"] = fallbackAssemblyName;
            settings[@"App:ServiceName"] = fallbackAssemblyName;
            settings[@"App:HostName"] = hostName;
            // Unlike the other keys, InstanceName is written only when LocalInstanceName is set.
            if (!String.IsNullOrEmpty(instanceName))
            {
                settings[@"App:InstanceName"] = instanceName;
            }
            string applicationFileFullName = Process.GetCurrentProcess().MainModule.FileName;
            string assemblyDirectory = Path.GetDirectoryName(applicationFileFullName);
            // Redirected console input is treated as running as a service: the content directory
            // becomes the executable's folder and IsService is true. Otherwise the current
            // directory is used.
            bool isRedirected = Console.IsInputRedirected;
            settings["App:ApplicationExecutable"] = applicationFileFullName;
            settings["App:ApplicationDirectory"] = assemblyDirectory;
            settings["App:StartupDirectory"] = Directory.GetCurrentDirectory();
            settings["App:ContentDirectory"] = isRedirected ? assemblyDirectory : Directory.GetCurrentDirectory();
            settings["App:IsService"] = isRedirected ? "true" : "false";
            // OSPlatform is written only on Linux or Windows; on other systems this method leaves
            // the key untouched.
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
    }
}
