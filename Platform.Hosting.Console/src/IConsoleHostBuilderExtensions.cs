/*
 * Sets up a generic host for a console application or an OS service. UseConsole chains the steps:
 * UsePlatformConsoleSettings fills the default-settings dictionary kept in the builder's
 * Properties with logging defaults and values taken from the main assembly, environment variables
 * and the operating system, and UsePlatformConsoleConfiguration hands that same dictionary to
 * InitializePlatformConsoleConfiguration, which makes it the lowest-priority configuration source
 * and uses its App: keys to choose files. Logging, service-provider scope validation, the
 * Windows-service or systemd lifetime and the console services are registered after that.
 * GetContentRoot and ConditionalCombinePath derive the directory paths stored in those settings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using System.Diagnostics;
using System.Collections.Generic;

namespace Platform.Hosting
{
    /// <summary>
    /// <para>Provides extensions for <see cref="IHostBuilder"/> to initialize platform for console.</para>
    /// <para>Представляет расширения для <see cref="IHostBuilder"/> для инициализации платформы для консоли.</para>
    /// </summary>
    /// <seealso cref="IHostBuilder"/>
    public static class IConsoleHostBuilderExtensions
    {
        /// <summary>
        /// <para>Uses the console.</para>
        /// <para>Использует консоль.</para>
        /// </summary>
        /// <param name="hostBuilder">
        /// <para>The host builder.</para>
        /// <para>Строитель хоста.</para>
        /// </param>
        /// <param name="mainAssembly">
        /// <para>The main assembly.</para>
        /// <para>Основная сборка.</para>
        /// </param>
        /// <returns>
        /// <para>The host builder.</para>
        /// <para>Строитель хоста.</para>
        /// </returns>
        /// <seealso cref="IHostBuilder"/>
        /// <seealso cref="Assembly"/>
        public static IHostBuilder UseConsole(this IHostBuilder hostBuilder, Assembly mainAssembly)
        {
            // UsePlatformConsoleSettings reads the DefaultSettings and MainAssembly entries of the
            // builder's Properties, and both it and UsePlatformConsoleConfiguration rely on those
            // entries being present when they run.
            hostBuilder.UsePlatform(mainAssembly);
            hostBuilder.UsePlatformConsoleSettings();
            // The settings step writes into the dictionary at once, while this step only captures
            // the dictionary and reads it when the host builds its configuration.
            hostBuilder.UsePlatformConsoleConfiguration(mainAssembly);
            hostBuilder.UseConfigurationVariables();
            hostBuilder.UsePlatformConsoleLogging();

            hostBuilder.UseDefaultServiceProvider((context, options) =>
            {
                // Scope validation, which reports scoped services resolved from the root provider,
                // is on only in the Development environment.
                options.ValidateScopes = context.HostingEnvironment.IsDevelopment();
            });

            hostBuilder.UsePlatformConsoleLifetime();

            hostBuilder.ConfigureServices((context, services) =>
            {
                // Each resolution of IInitializeTask gets a new ConsoleInitializer, while one
                // ConsoleExit is shared as IHostExit for the host's lifetime.
                services.AddTransient<IInitializeTask, ConsoleInitializer>();
                services.AddSingleton<IHostExit, ConsoleExit>();
                services.AddHostedService<ConsoleHostBackgroundTask>();
            });

            hostBuilder.AddAssembly(typeof(IConsoleHostBuilderExtensions).Assembly);

            return hostBuilder;
        }

        /// <summary>
        /// <para>Uses the platform console configuration using the specified host builder.</para>
        /// <para>Использует конфигурацию консольной платформы, используя указанный строитель хоста.</para>
        /// </summary>
        /// <param name="hostBuilder">
        /// <para>The host builder.</para>
        /// <para>Строитель хоста.</para>
        /// </param>
        /// <param name="mainAssembly">
        /// <para>The main assembly.</para>
        /// <para>Основная сборка.</para>
        /// </param>
        /// <returns>
        /// <para>The host builder.</para>
        /// <para>Строитель хоста.</para>
        /// </returns>
        /// <seealso cref="IConfigurationBuilder"/>
        public static IHostBuilder UsePlatformConsoleConfiguration(this IHostBuilder hostBuilder, Assembly mainAssembly)
        {
            // Because the dictionary reference is captured, entries added to it before the host is
            // built still reach the configuration; a value of another type yields null, which the
            // configuration step skips.
            var settings = hostBuilder.Properties["DefaultSettings"] as Dictionary<string, string>;

            hostBuilder.ConfigureAppConfiguration(configBuilder =>
            {
                configBuilder.InitializePlatformConsoleConfiguration(settings, mainAssembly);
            });

            return hostBuilder;
        }

        /// <summary>
        /// <para>Uses the platform console logging using the specified host builder.</para>
        /// <para>Использует ведение журнала консольной платформы, используя указанный строитель хоста.</para>
        /// </summary>
        /// <param name="hostBuilder">
        /// <para>The host builder.</para>
        /// <para>Строитель хоста.</para>
        /// </param>
        /// <returns>
        /// <para>The host builder.</para>
        /// <para>Строитель хоста.</para>
        /// </returns>
        /// <seealso cref="ILoggingBuilder"/>
        public static IHostBuilder UsePlatformConsoleLogging(this IHostBuilder hostBuilder)
        {
            // The context passed here carries the configuration built from the sources above,
            // including the Logging: defaults written by the settings step.
            hostBuilder.ConfigureLogging((context, services) =>
            {
                services.InitializePlatformConsoleLogging(context);
            });
            return hostBuilder;
        }

        /// <summary>
        /// <para>Uses the platform console lifetime using the specified builder.</para>
        /// <para>Использует продолжительность жизни консольной платформы, используя указанный строитель.</para>
        /// </summary>
        /// <param name="builder">
        /// <para>The builder.</para>
        /// <para>Строитель.</para>
        /// </param>
        public static IHostBuilder UsePlatformConsoleLifetime(this IHostBuilder builder)
        {
            try
            {
                // The hosting library applies each of these only when the process really runs
                // under that service manager, so an ordinary console run keeps the console
                // lifetime.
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
                // Any failure is written through SimpleLogger and swallowed, so the host still
                // builds without service integration.
                SimpleLogger.WriteLine("Failed to initialize as service: " + ex.Message + "\r\n" + ex.StackTrace);
            }

            return builder;
        }

        /// <summary>
        /// Picks the content directory in this priority: the ContentRoot argument, then the
        /// executable's directory when standard input is redirected, then the current directory;
        /// for example, with input redirected and no ContentRoot argument, a process at
        /// /opt/app/run gets /opt/app.
        /// </summary>
        public static string GetContentRoot()
        {
            var contentRoot = CommandLineArguments.GetFirstByName("ContentRoot");
            var currentProcessPath = Process.GetCurrentProcess().MainModule?.FileName;
            var currentProcessDirectory = currentProcessPath == null ? null : Path.GetDirectoryName(currentProcessPath);
            var inputIsRedirected = Console.IsInputRedirected;
            string? currentContentRoot = null;
            if (inputIsRedirected && currentProcessDirectory != null)
            {
                currentContentRoot = currentProcessDirectory;
            }
            if (contentRoot != null)
            {
                currentContentRoot = contentRoot;
            }
            return currentContentRoot ?? Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Appends company and product folders to root, skipping each one that is empty after
        /// MakeValidFilePath, and returns null for an empty root; for example, root
        /// /home/u/.local/share with an empty company and product Tool gives
        /// /home/u/.local/share/Tool.
        /// </summary>
        private static string ConditionalCombinePath(string root, string companyName, string productName)
        {
            companyName = companyName.MakeValidFilePath('_');
            productName = productName.MakeValidFilePath('_');
            // GetFolderPath returns an empty string for a special folder the platform lacks, and
            // that case ends up as null here.
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(companyName))
            {
                root = Path.Combine(root, companyName);
            }
            if (!string.IsNullOrEmpty(productName))
            {
                root = Path.Combine(root, productName);
            }
            return root;
        }

        public static IHostBuilder UsePlatformConsoleSettings(this IHostBuilder builder)
        {
            // Direct casts: a value of another type throws here instead of yielding null.
            var settings = (Dictionary<string, string>)builder.Properties["DefaultSettings"];
            var mainAssembly = (Assembly)builder.Properties["MainAssembly"];

            // These are only defaults: they enter configuration through the in-memory source added
            // first, so any JSON file, environment variable or argument can override them.
            settings["Logging:IncludeScopes"] = "false";
            settings["Logging:LogLevel:Default"] = "Information";
            settings["Logging:Http:IsEnabled"] = "false";
            settings["Logging:Database:IsEnabled"] = "false";
            settings["Logging:Database:RetentionInDays"] = "0";
            settings["Logging:Debug:IsEnabled"] = "true";
            settings["Logging:Console:IsEnabled"] = "true";
            settings["Logging:Interactive:IsEnabled"] = "false";
            settings["Logging:File:IsEnabled"] = "true";

            var assemblyName = mainAssembly.GetName();
            // An assembly without a version reports 0.0 in the settings and service names.
            var assemblyVersion = assemblyName.Version ?? new Version();
            var assemblyFilePath = Path.GetFullPath(mainAssembly.Location).MakeValidFilePath('_');
            var assemblyFileName = Path.GetFileNameWithoutExtension(assemblyFilePath).MakeValidFileName('_');
            var companyAttribute = mainAssembly.GetCustomAttribute<AssemblyCompanyAttribute>();
            var productAttribute = mainAssembly.GetCustomAttribute<AssemblyProductAttribute>();
            var titleAttribute = mainAssembly.GetCustomAttribute<AssemblyTitleAttribute>();
            var descriptionAttribute = mainAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>();

            // The company may stay empty; the product falls back to the assembly's simple name and
            // then to an empty string.
            var companyName = companyAttribute?.Company ?? "";
            var productName = productAttribute?.Product ?? assemblyName.Name ?? "";
            var applicationName = assemblyName.Name;
            var osServiceDisplayName = $"{(titleAttribute?.Title ?? productName)} v{assemblyVersion}";
            var osServiceDescription = $"{(descriptionAttribute?.Description ?? productName)} v{assemblyVersion}";

            // Each Environment argument edits process variables before they are read below:
            // KEY=VALUE sets KEY, a bare KEY removes it, and a value with more than one '=' such
            // as A=b=c splits into three parts and is ignored.
            foreach (var environmentCommand in CommandLineArguments.GetAllByName("Environment"))
            {
                var items = environmentCommand.Split('=');
                if (items.Length == 2)
                {
                    Environment.SetEnvironmentVariable(items[0], items[1], EnvironmentVariableTarget.Process);
                }
                if (items.Length == 1)
                {
                    Environment.SetEnvironmentVariable(items[0], null, EnvironmentVariableTarget.Process);
                }
            }
            var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            var testEnvironmentName = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");
            var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            var localHostname = Environment.GetEnvironmentVariable("LocalHostname");
            var instanceName = Environment.GetEnvironmentVariable("LocalInstanceName");
            // The host name falls back to COMPUTERNAME when LocalHostname is unset or empty.
            if (string.IsNullOrEmpty(localHostname))
            {
                localHostname = computerName;
            }

            // Per-user local application data becomes App:LocalDataPath and common application
            // data becomes App:SharedDataPath; the configuration step creates those directories
            // and reads usersettings files from them.
            var ProgramData = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName, productName);
            var CommonApplicationData = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName, productName);
            var MyDocuments = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), companyName, productName);
            var CommonDocuments = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), companyName, productName);
            // On Linux this fallback is used as it stands, without company or product folders.
            if (string.IsNullOrEmpty(CommonDocuments) && RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                CommonDocuments = "/usr/share";
            }
            // Elsewhere the logs go under CommonDocuments, when there is one.
            var CommonLogs = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "/var/log" : CommonDocuments != null ? Path.Combine(CommonDocuments, "Logging") : null;
                                         
            // Without a log folder both Logging path keys stay unset.
            if (CommonLogs != null)
            {
                settings["Logging:Path"] = CommonLogs;
                settings["Logging:File:Path"] = CommonLogs;
            }

            settings["App:FilePath"] = assemblyFilePath;
            settings["App:FileName"] = assemblyFileName;
            settings["App:Version"] = assemblyVersion.ToString();

            // Keys are written only for values that exist, so a missing environment variable
            // leaves its App: key absent and the configuration step adds none of the matching
            // appsettings files.
            if (environmentName != null) { settings["App:EnvironmentName"] = environmentName; }
            if (testEnvironmentName != null) { settings["App:TestEnvironmentName"] = testEnvironmentName; }
            if (computerName != null) { settings["App:ComputerName"] = computerName; }
            if (ProgramData != null) { settings["App:LocalDataPath"] = ProgramData; }
            if (CommonApplicationData != null) { settings["App:SharedDataPath"] = CommonApplicationData; }
            if (MyDocuments != null) { settings["App:PersonalDocuments"] = MyDocuments; }
            if (CommonDocuments != null) { settings["App:CommonDocuments"] = CommonDocuments; }
            // The assembly's simple name serves as application name, OS service name and service
            // name alike.
            if (applicationName != null)
            {
                settings["App:ApplicationName"] = applicationName;
                settings["App:OSServiceName"] = applicationName;
                settings["App:ServiceName"] = applicationName;
            }
            // Company and product are always written, even when empty.
            settings["App:CompanyName"] = companyName;
            settings["App:ProductName"] = productName;
            settings["App:OSServiceDescription"] = osServiceDescription;
            settings["App:OSServiceDisplayName"] = osServiceDisplayName;
            if (localHostname != null) { settings["App:HostName"] = localHostname; }
            if (instanceName != null) { settings["App:InstanceName"] = instanceName; }

            // The same process path and redirected-input check drive GetContentRoot, so
            // ApplicationDirectory and ContentDirectory agree when input is redirected and no
            // ContentRoot argument is given.
            var currentProcessPath = Process.GetCurrentProcess().MainModule?.FileName;
            var currentProcessDirectory = currentProcessPath == null ? null : Path.GetDirectoryName(currentProcessPath);
            var inputIsRedirected = Console.IsInputRedirected;
            if (currentProcessPath != null) { settings["App:ApplicationExecutable"] = currentProcessPath; }
            if (currentProcessDirectory != null) { settings["App:ApplicationDirectory"] = currentProcessDirectory; }
            settings["App:StartupDirectory"] = Directory.GetCurrentDirectory();
            settings["App:ContentDirectory"] = GetContentRoot();
            // True whenever standard input is redirected.
            settings["App:IsService"] = inputIsRedirected ? "true" : "false";
            // On any other operating system App:OSPlatform is left unset.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { settings["App:OSPlatform"] = "Linux"; }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) { settings["App:OSPlatform"] = "Windows"; }
            return builder;
        }
    }
}
