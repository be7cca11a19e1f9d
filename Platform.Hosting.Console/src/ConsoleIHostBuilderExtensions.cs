/*
 * Sets up a console host. It seeds default settings from the main assembly, the environment and
 * the machine, layers configuration and logging on top of them, picks a Windows-service or systemd
 * lifetime, and registers the console exit, the initializer and the background task. UseConsole is
 * the entry point and calls the other builders in order. The MainAssembly and DefaultSettings
 * entries must already be in the builder's Properties when these methods run, or the dictionary
 * lookup throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using Platform.Hosting.Configuration;

namespace Platform.Hosting
{
    public static class ConsoleIHostBuilderExtensions
    {
        public static IHostBuilder UseConsole(this IHostBuilder hostBuilder, Assembly mainAssembly)
        {
            // ConfigureAppConfiguration and ConfigureLogging only queue delegates, which run at
            // Build in the order they were registered.
            hostBuilder.UsePlatform(mainAssembly);
            hostBuilder.UsePlatformConsoleSettings();
            hostBuilder.UsePlatformConsoleConfiguration(mainAssembly);
            hostBuilder.UsePlatformConsoleLogging();
            hostBuilder.UseDefaultServiceProvider((context, options) =>
            {
                // Scope validation is on only in the Development environment, where it catches
                // scoped services resolved from the root provider.
                options.ValidateScopes = context.HostingEnvironment.IsDevelopment();
            });

            hostBuilder.UsePlatformConsoleLifetime();
            hostBuilder.ConfigureServices((context, services) =>
            {
                // General Services
                services.AddTransient<IInitializeTask, ConsoleInitializer>();
                // A singleton, so every caller of IHostExit shares one ConsoleExit.
                services.AddSingleton<IHostExit, ConsoleExit>();
                services.AddHostedService<ConsoleHostBackgroundTask>();
            });
            return hostBuilder;
        }

        public static IHostBuilder UsePlatformConsoleConfiguration(this IHostBuilder hostBuilder, Assembly mainAssembly)
        {
            // The cast object is captured by the delegate below, which passes it to
            // InitializePlatformConsoleConfiguration when the host is built.
            var settings = (DefaultSettingsConfigurationSource)hostBuilder.Properties["DefaultSettings"];
            hostBuilder.ConfigureAppConfiguration(configBuilder =>
            {
                configBuilder.InitializePlatformConsoleConfiguration(settings, mainAssembly);
            });
            return hostBuilder;
        }

        public static IHostBuilder UsePlatformConsoleLogging(this IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureLogging((context, services) =>
            {
                services.InitializePlatformConsoleLogging(context);
            });
            return hostBuilder;
        }

        public static IHostBuilder UsePlatformConsoleLifetime(this IHostBuilder builder)
        {
            // UseWindowsService and UseSystemd change the lifetime only when the process is
            // actually started as a Windows service or under systemd; otherwise the normal console
            // lifetime stays.
            try
            {
                // windows Service
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    builder.UseWindowsService();

                // linux Daemon
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    builder.UseSystemd();
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so building goes on with whatever lifetime
                // was set before the exception.
                global::Platform.Logging.SimpleLogger.WriteLine("Failed to initialize as service: " + ex.Message + "\r\n" + ex.StackTrace);
            }
            return builder;
        }

        /// <summary>
        /// An explicit ContentRoot argument wins; otherwise, when input is redirected, the
        /// executable's folder is used, and failing both the current directory is used. With no
        /// argument, redirected input and an executable at /opt/app/app, the result is /opt/app.
        /// </summary>
        public static string GetContentRoot()
        {
            // Allow for explicit override
            var root = CommandLineArguments.GetFirstByName("ContentRoot");

            // Determine the root of the host executable
            var path = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            var dir = path != null ? Path.GetDirectoryName(path) : null;

            // Check if the input is being redirected
            bool isRedirected = System.Console.IsInputRedirected;

            // Resolve the host root as the content root
            string contentRoot = null;
            if (isRedirected && dir != null)
                contentRoot = dir;

            if (root != null)
                contentRoot = root;

            return contentRoot ?? Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Appends company and product as subfolders of root, each cleaned by MakeValidFilePath and
        /// skipped when empty; an empty root gives null. With both set the result is root, then the
        /// company folder, then the product folder.
        /// </summary>
        private static string ConditionalCombinePath(string root, string companyName, string productName)
        {
            companyName = companyName.MakeValidFilePath('_');
            productName = productName.MakeValidFilePath('_');

            if (string.IsNullOrEmpty(root))
                return null;

            if (!string.IsNullOrEmpty(companyName))
                root = Path.Combine(root, companyName);

            if (!string.IsNullOrEmpty(productName))
                root = Path.Combine(root, productName);

            return root;
        }

        public static IHostBuilder UsePlatformConsoleSettings(this IHostBuilder builder)
        {
            // The main assembly is taken from the builder's Properties, so it must be stored there
            // before this runs.
            var mainAssembly = (Assembly)builder.Properties["MainAssembly"];
            // Logging defaults: file, console and debug output on, HTTP, database and interactive
            // output off, minimum level Information.
            builder.SetDefaultSetting("Logging:IncludeScopes", "false");
            builder.SetDefaultSetting("Logging:LogLevel:Default", "Information");
            builder.SetDefaultSetting("Logging:Http:IsEnabled", "false");
            builder.SetDefaultSetting("Logging:Database:IsEnabled", "false");
            builder.SetDefaultSetting("Logging:Database:RetentionInDays", "0");
            builder.SetDefaultSetting("Logging:Debug:IsEnabled", "true");
            builder.SetDefaultSetting("Logging:Console:IsEnabled", "true");
            builder.SetDefaultSetting("Logging:Interactive:IsEnabled", "false");
            builder.SetDefaultSetting("Logging:File:IsEnabled", "true");

            var mainAssemblyName = mainAssembly.GetName();
            // A missing version becomes new Version(), so titles read "v0.0" instead of ending in
            // a bare "v".
            var mainAssemblyVersion = mainAssemblyName.Version ?? new Version();
            var mainAssemblyPath = Path.GetFullPath(mainAssembly.Location).MakeValidFilePath('_');
            var mainAssemblyFileName = Path.GetFileNameWithoutExtension(mainAssemblyPath).MakeValidFileName('_');

            var companyName = ((AssemblyCompanyAttribute)mainAssembly.GetCustomAttribute(typeof(AssemblyCompanyAttribute)))?.Company;
            var productName = ((AssemblyProductAttribute)mainAssembly.GetCustomAttribute(typeof(AssemblyProductAttribute)))?.Product;
            var titleName = ((AssemblyTitleAttribute)mainAssembly.GetCustomAttribute(typeof(AssemblyTitleAttribute)))?.Title;
            var descriptionName = ((AssemblyDescriptionAttribute)mainAssembly.GetCustomAttribute(typeof(AssemblyDescriptionAttribute)))?.Description;
            // The host type comes from HostIdAttribute, else from the first dot-separated part of
            // the assembly name, else from the executable's file name; an assembly named
            // "Shop.Api.Host" gives "Shop".
            var hostType = ((HostIdAttribute)mainAssembly.GetCustomAttribute(typeof(HostIdAttribute)))?.HostType ?? mainAssemblyName.Name?.Split('.')?.FirstOrDefault() ?? Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "");
            var applicationCompanyName = companyName ?? "";
            // The product falls back to the assembly name and the company to an empty string.
            var applicationProductName = productName ?? mainAssemblyName.Name ?? "";
            var applicationName = mainAssemblyName.Name;
            var applicationTitle = $"{titleName ?? applicationProductName} v{mainAssemblyVersion}";
            var applicationDescription = $"{descriptionName ?? applicationProductName} v{mainAssemblyVersion}";

            // Get all environment instructions
            foreach (var environment in CommandLineArguments.GetAllByName("Environment"))
            {
                // Each Environment argument is NAME=VALUE, which sets a process variable, or NAME
                // alone, which deletes it; a value that contains '=' splits into more parts and is
                // ignored. This runs before the lookups below, so those variables can be
                // overridden from the command line.
                var items = environment.Split('=');
                if (items.Length == 2) Environment.SetEnvironmentVariable(items[0], items[1], EnvironmentVariableTarget.Process);
                if (items.Length == 1) Environment.SetEnvironmentVariable(items[0], null, EnvironmentVariableTarget.Process);
            }
            
            // Host Information
            var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            var testEnvironmentName = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");
            var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            var hostName = Environment.GetEnvironmentVariable("LocalHostname");
            var instanceName = Environment.GetEnvironmentVariable("LocalInstanceName");
            // LocalHostname takes precedence over COMPUTERNAME as the host name.
            if (string.IsNullOrEmpty(hostName)) hostName = computerName;
            // Blank parts are dropped before joining, so type "Shop", host "PC1" and no instance
            // give "Shop:PC1".
            var hostId = string.Join(":", new[] { hostType, hostName, instanceName }.Where(i => !string.IsNullOrWhiteSpace(i)));

            var localPath = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationCompanyName, applicationProductName);
            var sharedPath = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), applicationCompanyName, applicationProductName);
            var privateDocuments = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), applicationCompanyName, applicationProductName);
            var sharedDocuments = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), applicationCompanyName, applicationProductName);
            // GetFolderPath returns an empty string for a folder the system lacks, and
            // ConditionalCombinePath turns that into null; on Linux the shared documents then fall
            // back to /usr/share.
            if (string.IsNullOrEmpty(sharedDocuments) && RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                sharedDocuments = "/usr/share";

            // On Linux, logs always go to /var/log. Elsewhere they go under the shared documents
            // folder, when there is one.
            var loggingPath = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "/var/log" : sharedDocuments != null ? Path.Combine(sharedDocuments, "Logging") : null;
            if (loggingPath != null)
            {
                builder.SetDefaultSetting("Logging:Path", loggingPath);
                builder.SetDefaultSetting("Logging:File:Path", loggingPath);
            }

            builder.SetDefaultSetting("App:FilePath", mainAssemblyPath);
            builder.SetDefaultSetting("App:FileName", mainAssemblyFileName);
            builder.SetDefaultSetting("App:Version", mainAssemblyVersion.ToString());

            // Values from the environment and the folder lookups are stored only when they exist,
            // so a missing variable adds no empty key.
            if (environmentName != null) builder.SetDefaultSetting("App:EnvironmentName", environmentName);
            if (testEnvironmentName != null) builder.SetDefaultSetting("App:TestEnvironmentName", testEnvironmentName);
            if (computerName != null) builder.SetDefaultSetting("App:ComputerName", computerName);
            if (localPath != null) builder.SetDefaultSetting("App:LocalDataPath", localPath);
            if (sharedPath != null) builder.SetDefaultSetting("App:SharedDataPath", sharedPath);
            if (privateDocuments != null) builder.SetDefaultSetting("App:PersonalDocuments", privateDocuments);
            if (sharedDocuments != null) builder.SetDefaultSetting("App:CommonDocuments", sharedDocuments);

            // The assembly name serves as the application name, the OS service name and the
            // service name alike.
            if (applicationName != null)
            {
                builder.SetDefaultSetting("App:ApplicationName", applicationName);
                builder.SetDefaultSetting("App:OSServiceName", applicationName);
                builder.SetDefaultSetting("App:ServiceName", applicationName);
            }

            builder.SetDefaultSetting("App:CompanyName", applicationCompanyName);
            builder.SetDefaultSetting("App:ProductName", applicationProductName);
            builder.SetDefaultSetting("App:OSServiceDescription", applicationDescription);
            builder.SetDefaultSetting("App:OSServiceDisplayName", applicationTitle);

            if (!string.IsNullOrWhiteSpace(hostType)) builder.SetDefaultSetting("App:HostType", hostType);
            if (!string.IsNullOrWhiteSpace(hostName)) builder.SetDefaultSetting("App:HostName", hostName);
            if (!string.IsNullOrWhiteSpace(instanceName)) builder.SetDefaultSetting("App:InstanceName", instanceName);
            if (!string.IsNullOrWhiteSpace(hostId)) builder.SetDefaultSetting("App:HostId", hostId);

            var applicationExecutable = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            var applicationDirectory = applicationExecutable != null ? Path.GetDirectoryName(applicationExecutable) : null;
            var isConsoleRedirected = System.Console.IsInputRedirected;

            if (applicationExecutable != null) builder.SetDefaultSetting("App:ApplicationExecutable", applicationExecutable);
            if (applicationDirectory != null) builder.SetDefaultSetting("App:ApplicationDirectory", applicationDirectory);

            builder.SetDefaultSetting("App:StartupDirectory", Directory.GetCurrentDirectory());
            builder.SetDefaultSetting("App:ContentDirectory", GetContentRoot());
            // Redirected input is taken as the sign of running as a service, the same test
            // GetContentRoot uses.
            builder.SetDefaultSetting("App:IsService", isConsoleRedirected ? "true" : "false");

            // linux Daemon
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                builder.SetDefaultSetting("App:OSPlatform", "Linux");

            // windows Service
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                builder.SetDefaultSetting("App:OSPlatform", "Windows");

            return builder;
        }
    }
}
