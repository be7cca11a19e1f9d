/*
 * Wires a generic .NET host into a WPF application. UseWpf first fills the DefaultSettings
 * dictionary from the assembly, process and environment. It then adds configuration and logging
 * that read those settings, and registers the WPF exit and background services. Build<TWindow>
 * starts the host on Application.Startup before resolving and showing the main window, and stops
 * and disposes it on Application.Exit. UsePlatformWpfSettings must run before
 * UsePlatformWpfConfiguration, because the configuration callback reads the same dictionary
 * instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace Platform.Hosting;

public static class IWpfHostBuilderExtensions
{
    /// <summary>
    /// Sets up the hostBuilder with the platform settings, configuration, logging and services for a WPF application.
    /// </summary>
    /// <param name="hostBuilder">Instace of host builder.</param>
    /// <param name="mainAssembly">The main assembly of the application.</param>
    /// <returns>The same instance of the host builder.</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IHostBuilder UseWpf(this IHostBuilder hostBuilder, Assembly? mainAssembly = null)
    {
        // UsePlatform has to run first: the settings step below reads the DefaultSettings and
        // MainAssembly properties straight from hostBuilder.Properties.
        hostBuilder.UsePlatform(mainAssembly);
        hostBuilder.UsePlatformWpfSettings();
        hostBuilder.UsePlatformWpfConfiguration(mainAssembly);
        hostBuilder.UseConfigurationVariables();
        hostBuilder.UsePlatformWpfLogging();

        // Scope validation is only on in the Development environment.
        hostBuilder.UseDefaultServiceProvider((context, options) =>
        {
            options.ValidateScopes = context.HostingEnvironment.IsDevelopment();
        });

        hostBuilder.ConfigureServices((context, services) =>
        {
            // The TryAdd namespace is imported, but this plain AddSingleton still adds a further
            // IHostExit registration if one already exists.
            services.AddSingleton<IHostExit, WpfExit>();

            services.AddHostedService<WpfHostBackgroundTask>();
        });

        hostBuilder.AddAssembly(typeof(IWpfHostBuilderExtensions).Assembly);

        return hostBuilder;
    }

    /// <summary>
    /// Builds the host and ties its lifetime to the startup and exit of the application.
    /// </summary>
    /// <param name="builder">Instace of host builder.</param>
    /// <param name="app">The application whose main window is resolved from the host.</param>
    /// <returns>The built host.</returns>
    public static IHost Build<TWindow>(this IHostBuilder builder, Application app)
        where TWindow: Window
    {
        var host = builder.Build();

        // The handler is async void from WPF's side, so Startup returns at the first await and the
        // window is created only once StartAsync completes.
        app.Startup += async (sender, args) =>
        {
            await host.StartAsync(default);

            // TWindow must be registered in the container, or GetRequiredService throws here after
            // the host has already started.
            app.MainWindow = host.Services.GetRequiredService<TWindow>();

            app.MainWindow.Show();

            Console.WriteLine("Application Startup, Host Started");
        };

        app.Exit += (sender, args) =>
        {
            // Stopping runs on a pool thread, and Exit blocks until StopAsync finishes or the
            // 5 second timeout passes.
            Task.Run(async () =>
            {
                await host.StopAsync(TimeSpan.FromSeconds(5));

                host.Dispose();

                Console.WriteLine("Application Exit, Host Stopped");
            }).GetAwaiter().GetResult();
        };

        return host;
    }

    /// <summary>
    /// Sets up the hostBuilder with platform configuration.
    /// </summary>
    /// <param name="hostBuilder">Instace of host builder.</param>
    /// <returns>The same instance of the host builder.</returns>
    public static IHostBuilder UsePlatformWpfConfiguration(this IHostBuilder hostBuilder, Assembly mainAssembly)
    {
        // The 'as' cast yields null when the property is not a Dictionary<string, string>, and
        // then every settings-driven source in InitializePlatformWpfConfiguration is skipped.
        var settings = hostBuilder.Properties["DefaultSettings"] as Dictionary<string, string>;

        // The dictionary is captured by reference, so values written into it before the host is
        // built are seen when this callback runs.
        hostBuilder.ConfigureAppConfiguration(builder =>
        {
            builder.InitializePlatformWpfConfiguration(settings, mainAssembly);
        });

        return hostBuilder;
    }

    /// <summary>
    /// Sets up the hostBuilder logging.
    /// </summary>
    /// <param name="hostBuilder">Instace of host builder.</param>
    /// <returns>The same instance of the host builder.</returns>
    public static IHostBuilder UsePlatformWpfLogging(this IHostBuilder hostBuilder)
    {
        hostBuilder.ConfigureLogging((context, services) =>
        {
            services.InitializePlatformWpfLogging(context);
        });

        return hostBuilder;
    }

    /// <summary>
    /// Gets the content root.
    /// </summary>
    /// <returns>The content root.</returns>
    public static string GetContentRoot()
    {
        // This is the running process's executable, not the assembly location, which can differ
        // when the app runs under a separate host process.
        var executable = Process.GetCurrentProcess().MainModule?.FileName;

        if (executable == null)
            throw new NullReferenceException("Cannot get content root. There is no known MainModule filename");

        return Path.GetDirectoryName(executable) ?? throw new NullReferenceException("Cannot get content root. Directory name is null");
    }

    /// <summary>
    /// Sets up the hostBuilder with platform control settings, safe to call multiple times, will reset settings each time.
    /// </summary>
    /// <param name="builder">Instace of host builder.</param>
    /// <returns>The same instance of the host builder.</returns>
    public static IHostBuilder UsePlatformWpfSettings(this IHostBuilder builder)
    {
        // Unlike the 'as' cast in UsePlatformWpfConfiguration, these direct casts throw if either
        // property is missing or has another type.
        var settings = (Dictionary<string, string>)builder.Properties["DefaultSettings"];
        var mainAssembly = (Assembly)builder.Properties["MainAssembly"];

        // These logging values are plain strings in the lowest-priority source, so any JSON file
        // or environment variable can override them.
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
        // An assembly without a version reports 0.0.
        var assemblyVersion = assemblyName.Version ?? new Version();
        var assemblyFilePath = Path.GetFullPath(mainAssembly.Location).MakeValidFilePath('_');
        var assemblyFileName = Path.GetFileNameWithoutExtension(assemblyFilePath).MakeValidFileName('_');        
        var assemblyCompany = mainAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        var assemblyProduct = mainAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        var assemblyTitle = mainAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
        var assemblyDescription = mainAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;

        var companyName = assemblyCompany ?? "";
        // The product falls back to the assembly's simple name; for example, with no product
        // attribute and a name of Shell, productName is "Shell".
        var productName = assemblyProduct ?? (assemblyName.Name ?? "");
        var applicationName = assemblyName.Name;
        var applicationDisplayName = $"{assemblyTitle ?? (productName)} v{assemblyVersion}";
        var applicationDescription =  $"{assemblyDescription ?? (productName)} v{assemblyVersion}";

        var commandLineArguments = Environment.GetCommandLineArgs();

        // This scans pairs of arguments, which is why i starts at 1: "-Environment
        // ASPNETCORE_ENVIRONMENT=Development" sets that process variable, while "-Environment
        // TEST_ENVIRONMENT" with no '=' clears it. A value that itself holds '=' splits into three
        // or more parts and is ignored. It must run before the reads below so the overrides take
        // effect.
        for (int i = 1; i < commandLineArguments.Length; i++)
        {
            if (commandLineArguments[i - 1].IsLike("-Environment"))
            {
                var key_value = commandLineArguments[i].Split('=');

                if (key_value.Length == 2)
                {
                    Environment.SetEnvironmentVariable(key_value[0], key_value[1], EnvironmentVariableTarget.Process);
                }

                if (key_value.Length == 1)
                {
                    Environment.SetEnvironmentVariable(key_value[0], null, EnvironmentVariableTarget.Process);
                }
            }
        }

        // The environment name comes from ASPNETCORE_ENVIRONMENT even though this is a desktop
        // host, and it is what selects appsettings.{name}.json and user secrets.
        var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        var testEnvironmentName = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");
        var hostName = Environment.GetEnvironmentVariable("COMPUTERNAME");
        var localHostname = Environment.GetEnvironmentVariable("LocalHostname");
        var localInstanceName = Environment.GetEnvironmentVariable("LocalInstanceName");

        // A null or empty LocalHostname falls back to the machine's COMPUTERNAME.
        if (String.IsNullOrEmpty(localHostname))
            localHostname = hostName;

        // Per-user and machine-wide data folders share the same Company\Product suffix; with an
        // empty company name, Path.Combine leaves that segment out.
        var localDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName.MakeValidFilePath('_'), productName.MakeValidFilePath('_'));
        var sharedDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName.MakeValidFilePath('_'), productName.MakeValidFilePath('_'));

        var userDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), companyName.MakeValidFilePath('_'), productName.MakeValidFilePath('_'));
        var commonDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), companyName.MakeValidFilePath('_'), productName.MakeValidFilePath('_'));

        var loggingFolder = Path.Combine(commonDocuments, "Logging");

        // Log files go under the common documents folder, so they are shared between users rather
        // than kept per user.
        settings["Logging:Path"] = loggingFolder;
        settings["Logging:File:Path"] = loggingFolder;

        settings["App:FilePath"] = assemblyFilePath;
        settings["App:FileName"] = assemblyFileName;
        settings["App:Version"] = assemblyVersion.ToString();

        // Optional keys are only written when their source exists, so a value left from an earlier
        // call stays in the dictionary.
        if (environmentName != null)
            settings["App:EnvironmentName"] = environmentName;

        if (testEnvironmentName != null)
            settings["App:TestEnvironmentName"] = testEnvironmentName;

        if (hostName != null)
            settings["App:ComputerName"] = hostName;

        // These two paths are where InitializePlatformWpfConfiguration creates folders and looks
        // for usersettings.json.
        settings["App:LocalDataPath"] = localDataPath;
        settings["App:SharedDataPath"] = sharedDataPath;

        settings["App:PersonalDocuments"] = userDocuments;
        settings["App:CommonDocuments"] = commonDocuments;

        // A null assembly name leaves all three name keys unset rather than writing null values.
        if (applicationName != null)
        {
            settings["App:ApplicationName"] = applicationName;
            settings["App:OSServiceName"] = applicationName;
            settings["App:ServiceName"] = applicationName;
        }

        settings["App:CompanyName"] = companyName;
        settings["App:ProductName"] = productName;

        settings["App:OSServiceDescription"] = applicationDescription;
        settings["App:OSServiceDisplayName"] = applicationDisplayName;

        if (localHostname != null)
            settings["App:HostName"] = localHostname;

        if (localInstanceName != null)
            settings["App:InstanceName"] = localInstanceName;

        var applicationExecutable = Process.GetCurrentProcess().MainModule?.FileName;
        var applicationDirectory = applicationExecutable == null ? null : Path.GetDirectoryName(applicationExecutable);
        var inputRedirected = Console.IsInputRedirected;

        if (applicationExecutable != null)
            settings["App:ApplicationExecutable"] = applicationExecutable;

        if (applicationDirectory != null)
            settings["App:ApplicationDirectory"] = applicationDirectory;

        settings["App:StartupDirectory"] = Directory.GetCurrentDirectory();
        // GetContentRoot throws when the process has no main module, even though the executable
        // path above is treated as optional.
        settings["App:ContentDirectory"] = GetContentRoot();

        // Redirected standard input is the only signal used to mark the app as running as a
        // service.
        settings["App:IsService"] = inputRedirected ? "true" : "false";

        // On any platform other than Linux or Windows, App:OSPlatform is not set.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            settings["App:OSPlatform"] = "Linux";

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            settings["App:OSPlatform"] = "Windows";

        return builder;
    }
}
