/*
 * Sets up a generic host for an Avalonia application and starts it with its main window.
 * UseAvalonia is the entry point: it applies the Platform defaults, fills default settings from
 * the main assembly, the environment and the OS, then adds configuration sources, logging, scope
 * validation and, when a lifetime is given, the lifetime services. UsePlatformAvaloniaSettings
 * reads the builder's MainAssembly property and UsePlatformAvaloniaConfiguration reads its
 * DefaultSettings property, so both need those entries to exist already; UseAvalonia calls
 * UsePlatform before either of them. StartPlatformAsync then builds the host, starts it for
 * controlled lifetimes, and puts a new TMainWindow into whichever lifetime the application uses.
 */
namespace Platform.Hosting;

using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Configuration;


/// <summary>
/// Provides extension methods for <see cref="IHostBuilder"/>, particularly for configuring the host to run with Platform. 
/// </summary>
public static class AvaloniaIHostBuilderExtensions
{
    /// <summary>
    /// Builds and starts the host, then creates the main window and assigns it to the application lifetime.
    /// </summary>
    /// <typeparam name="TMainWindow"></typeparam>
    /// <param name="builder"></param>
    /// <param name="application"></param>
    /// <returns></returns>
    public static async Task<IHost> StartPlatformAsync<TMainWindow>(this IHostBuilder builder, Avalonia.Application application)
        where TMainWindow : Avalonia.Controls.Window, new()
    {
        // The host is always built, but it is started only for a controlled lifetime. Any other
        // lifetime gets back a host that is built but not started.
        var host = builder.BuildPlatform();

        if (application.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IControlledApplicationLifetime)
        {
            await host.StartPlatformAsync();
        }

        // For controlled lifetimes the window is created after the host has started, so hosted
        // services such as AvaloniaHostBackgroundTask are already running when it is constructed.
        var mainWindow = new TMainWindow();

        if (application.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cds)
            cds.MainWindow = mainWindow;
        else if (application.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime svds)
        {
            // A single view cannot host a Window, so the window's content becomes the main view.
            var view = mainWindow.Content as Avalonia.Controls.Control;
            var dataContext = mainWindow.DataContext;
            // The content is detached from the window before being reused. An Avalonia control can
            // have only one parent, and it cannot be the main view while the window still holds
            // it.
            mainWindow.Content = null;
            // The view no longer inherits the window's DataContext, so it takes that value only
            // when it has none of its own.
            if (view != null) view.DataContext ??= dataContext;
            // If the window's content is not a Control, MainView is set to null.
            svds.MainView = view;
        }


        // For a lifetime of any other kind, the window is created but never assigned.
        return host;
    }

    /// <summary>
    /// Configures the host builder with the Platform defaults, settings, configuration and logging,
    /// enables scope validation when the environment is 'Development' and registers the application lifetime services.
    /// </summary>
    /// <param name="hostBuilder"></param>
    /// <param name="lifetime"></param>
    /// <param name="mainAssembly"></param>
    /// <returns></returns>
    public static IHostBuilder UseAvalonia(this IHostBuilder hostBuilder, Avalonia.Controls.ApplicationLifetimes.IControlledApplicationLifetime lifetime, Assembly mainAssembly)
    {
        // This must come first, because the settings and configuration steps below read the
        // builder's Properties.
        hostBuilder.UsePlatform(mainAssembly); 

        // Default settings are filled before configuration is added. The configuration step reads
        // App:EnvironmentName, App:LocalDataPath and the other keys from that same source.
        hostBuilder.UsePlatformAvaloniaSettings();


        hostBuilder.UsePlatformAvaloniaConfiguration(mainAssembly );
        hostBuilder.UsePlatformAvaloniaLogging();


        hostBuilder.UseDefaultServiceProvider((context, options) =>
        {
            // Scope validation, which rejects scoped services resolved from the root provider, is
            // turned on only in the Development environment.
            options.ValidateScopes = context.HostingEnvironment.IsDevelopment();
        });


        hostBuilder.ConfigureServices((context, services) =>
        {

            // When lifetime is null, for example when CreateBuilder got a non-controlled lifetime,
            // none of the three services is registered.
            if (lifetime != null)
            {
                // The generic type is inferred from the parameter, so the instance is registered
                // as IControlledApplicationLifetime, which is what AvaloniaExit's constructor asks
                // for.
                services.AddSingleton(lifetime);
                services.AddHostedService<AvaloniaHostBackgroundTask>();
                // AvaloniaExit is a singleton, so its Exit handler is attached once and its
                // ExitCode belongs to one shared instance.
                services.AddSingleton<IHostExit, AvaloniaExit>();
            }



        });


        return hostBuilder;

    }



    /// <summary>Adds the application configuration sources to the <see cref="Microsoft.Extensions.Hosting.IHostBuilder"/>. </summary>
    /// <param name="hostBuilder">The Microsoft.Extensions.Hosting.IHostBuilder to configure.</param>
    /// <param name="mainAssembly"></param>
    /// <returns>The same instance of the Microsoft.Extensions.Hosting.IHostBuilder for chaining.</returns>
    public static IHostBuilder UsePlatformAvaloniaConfiguration(this IHostBuilder hostBuilder, Assembly mainAssembly)
    {
        // The indexer throws if DefaultSettings is missing. The value is read now, while the
        // configuration delegate below runs later, when the host is built.
        var settings = (DefaultSettingsConfigurationSource)hostBuilder.Properties["DefaultSettings"];

        hostBuilder.ConfigureAppConfiguration(configBuilder =>
        {
            // This runs during Build, after every SetDefaultSetting call, so the environment name
            // and data paths it reads are already final.
            configBuilder.InitializePlatformAvaloniaConfiguration(settings, mainAssembly);
        });
      



        return hostBuilder;

    }

    /// <summary>
    /// Adds a delegate for configuring the provided <see cref="ILoggingBuilder"/>. This may be called multiple times.</summary>
    /// <param name="hostBuilder"></param>
    /// <returns>The same instance of the Microsoft.Extensions.Hosting.IHostBuilder for chaining.</returns>
    public static IHostBuilder UsePlatformAvaloniaLogging(this IHostBuilder hostBuilder)
    {

        hostBuilder.ConfigureLogging((context, services) =>
        {
            // This runs at build time with the host context, so logging setup can see the
            // configuration that has been built.
            services.InitializePlatformAvaloniaLogging(context);
        });



        return hostBuilder;

    }




    /// <summary>Gets the content root from the "ContentRoot" command line argument, the directory of the executable, or the current directory, 
    /// in that order
    ///  </summary>
    /// <returns></returns>
    public static string GetContentRoot()
    {
        var commandLineContentRoot = CommandLineArguments.GetFirstByName("ContentRoot");
        // MainModule can be null, and then the executable directory is skipped.
        var executablePath         = Process.GetCurrentProcess().MainModule?.FileName;
        var executableDirectory    = executablePath == null ? null : Path.GetDirectoryName(executablePath);

        string? path = null;
        if (executableDirectory != null)
        {
            path = executableDirectory;
        }
        // This is checked after the executable directory so that a ContentRoot argument overrides
        // it. For example, ContentRoot=/data wins over /opt/app, and with neither present the
        // current directory is used.
        if (commandLineContentRoot != null)
        {
            path = commandLineContentRoot;
        }


        var result = path ?? Directory.GetCurrentDirectory();

        return result;
    }

    /// <summary>
    /// Appends the company and product folders to root and skips either one when it is empty. For
    /// example, root /home/u/.local/share with company Co and product App gives
    /// /home/u/.local/share/Co/App, and an empty company gives /home/u/.local/share/App.
    /// </summary>
    static string? ConditionalCombinePath(string? root, string? companyName, string? productName)
    {
        companyName = StringExtensions.MakeValidFilePath(companyName, '_');
        productName = StringExtensions.MakeValidFilePath(productName, '_');


        // GetFolderPath returns an empty string for a folder the OS does not have. That gives null
        // here, so the matching App setting is never written.
        if (string.IsNullOrEmpty(root)) return null;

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

    /// <summary>
    /// Sets the default settings for logging, the application, its paths and the host identity.
    /// 
    /// </summary>
    /// <param name="builder"></param>
    /// <returns></returns>
    public static IHostBuilder UsePlatformAvaloniaSettings(this IHostBuilder builder)
    {
        // Throws if UsePlatform has not stored MainAssembly.
        var mainassembly = (Assembly)builder.Properties["MainAssembly"];


        builder.SetDefaultSetting("Logging:IncludeScopes", "false");
        builder.SetDefaultSetting("Logging:LogLevel:Default", "Information");
        builder.SetDefaultSetting("Logging:Http:IsEnabled", "false");
        builder.SetDefaultSetting("Logging:Database:IsEnabled", "false");
        builder.SetDefaultSetting("Logging:Database:RetentionInDays", "0");
        builder.SetDefaultSetting("Logging:Debug:IsEnabled", "true");
        builder.SetDefaultSetting("Logging:Console:IsEnabled", "true");
        builder.SetDefaultSetting("Logging:Interactive:IsEnabled", "false");
        builder.SetDefaultSetting("Logging:File:IsEnabled", "true");
        var assemblyName = mainassembly.GetName();
        // An assembly without a version falls back to 0.0, which gives the string "0.0".
        var version = assemblyName.Version ?? new Version();
        var assemblyPath = StringExtensions.MakeValidFilePath(System.IO.Path.GetFullPath(mainassembly.Location), '_');
        // For /opt/app/My.Tool.dll, assemblyPath is the full path and fileName is My.Tool.
        var fileName = StringExtensions.MakeValidFileName(System.IO.Path.GetFileNameWithoutExtension(assemblyPath), '_');


        var company = mainassembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        var product = mainassembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        // Falls back to the first dot-separated part of the assembly name, so My.Tool gives My.
        // Split always returns at least one element, so the executable name is used only when the
        // assembly has no name.
        var hosttype = mainassembly.GetCustomAttribute<HostIdAttribute>()?.HostType
            ?? assemblyName?.Name?.Split('.')?.FirstOrDefault() 
            ?? Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule?.FileName ?? "");



        var companyname = company ?? "";
        var productname = product ?? assemblyName?.Name ?? "";
        var applicationname = assemblyName?.Name;

        // An Environment argument of the form NAME=VALUE sets a process variable, and a bare NAME
        // clears it. A value containing another '=' splits into three parts and is ignored. This
        // runs before the variables are read below, so it can override ASPNETCORE_ENVIRONMENT and
        // the others.
        foreach (var arg in CommandLineArguments.GetAllByName("Environment"))
        {
            var parts = arg.Split('=');
            if (parts.Length == 2)
            {
                Environment.SetEnvironmentVariable(parts[0], parts[1], EnvironmentVariableTarget.Process);
            }
            if (parts.Length == 1)
            {
                Environment.SetEnvironmentVariable(parts[0], null, EnvironmentVariableTarget.Process);
            }
        }

        var envName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        var testEnv = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");


        var computer     = Environment.GetEnvironmentVariable("COMPUTERNAME");
        var hostname     = Environment.GetEnvironmentVariable("LocalHostname");
        var instanceName = Environment.GetEnvironmentVariable("LocalInstanceName");

        // LocalHostname overrides the machine name for HostName and HostId, while App:ComputerName
        // below still uses COMPUTERNAME.
        if (string.IsNullOrEmpty(hostname)) hostname = computer;

        // Blank parts are dropped. For example, host type My, host PC1 and no instance give
        // My:PC1.
        var hostId = string.Join(":", new[] { hosttype, hostname, instanceName }.Where(i => !string.IsNullOrWhiteSpace(i)));



        // These become App:LocalDataPath and App:SharedDataPath, which the configuration step
        // creates if needed and reads usersettings.json from.
        var localdatapath  = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyname, productname);
        var shareddatapath = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyname, productname);

        var documents          = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), companyname, productname);
        var commonDocuments    = ConditionalCombinePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), companyname, productname);


        if (string.IsNullOrEmpty(commonDocuments))
        {
            // On Linux, /usr/share is used as it is, without the company and product folders.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                commonDocuments = "/usr/share";
            }
        }
        // Elsewhere this combines with commonDocuments, when there is one.
        var logPath = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "/var/log" : commonDocuments != null ? Path.Combine(commonDocuments, "Logging") : null;


        // On Linux the log path is /var/log. Elsewhere it is the Logging folder under the common
        // documents path, and both logging keys get the same value.
        builder.SetDefaultSetting("Logging:Path", logPath);
        builder.SetDefaultSetting("Logging:File:Path", logPath);
        builder.SetDefaultSetting("App:FilePath", assemblyPath);
        builder.SetDefaultSetting("App:FileName", fileName);
        builder.SetDefaultSetting("App:Version", version.ToString());

        // These keys are set only when the variables exist. Without them, TryGet finds no value
        // and the environment-specific json files are not added.
        if (envName       != null) builder.SetDefaultSetting("App:EnvironmentName",     envName);
        if (testEnv       != null) builder.SetDefaultSetting("App:TestEnvironmentName", testEnv);

        if (computer     != null) builder.SetDefaultSetting("App:ComputerName",  computer);

        if (localdatapath     != null) builder.SetDefaultSetting("App:LocalDataPath",     localdatapath);
        if (shareddatapath    != null) builder.SetDefaultSetting("App:SharedDataPath",    shareddatapath);
        if (documents         != null) builder.SetDefaultSetting("App:PersonalDocuments", documents);
        if (commonDocuments   != null) builder.SetDefaultSetting("App:CommonDocuments",   commonDocuments);

        if (applicationname   != null) builder.SetDefaultSetting("App:ApplicationName",   applicationname);
        // The company and product names are always set, even when empty, unlike the optional keys
        // around them.
        builder.SetDefaultSetting("App:CompanyName",       companyname);
        builder.SetDefaultSetting("App:ProductName",       productname);
        // Host type, host name, instance and host id are each written only when they are not
        // blank.
        if (!string.IsNullOrWhiteSpace(hosttype))
                              builder.SetDefaultSetting("App:HostType",        hosttype);
        if (!string.IsNullOrWhiteSpace(hostname))
                              builder.SetDefaultSetting("App:HostName",        hostname);
        if (!string.IsNullOrWhiteSpace(instanceName))
                              builder.SetDefaultSetting("App:InstanceName",    instanceName);
        if (!string.IsNullOrWhiteSpace(hostId))
                              builder.SetDefaultSetting("App:HostId",          hostId);


        var executablePath      = Process.GetCurrentProcess().MainModule?.FileName;
        var executableDirectory = executablePath == null ? null : Path.GetDirectoryName(executablePath);
        if (executablePath != null)      builder.SetDefaultSetting("App:ApplicationExecutable", executablePath);
        if (executableDirectory != null) builder.SetDefaultSetting("App:ApplicationDirectory",  executableDirectory);
                
        // This is the working directory at the time this method runs, which can differ from the
        // content directory.
        builder.SetDefaultSetting("App:StartupDirectory", Directory.GetCurrentDirectory());
        builder.SetDefaultSetting("App:ContentDirectory", GetContentRoot());



        // IsService is always false in this host.
        builder.SetDefaultSetting("App:IsService", "false");
        // OSPlatform is set only on Linux and Windows. Other systems get no value.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            builder.SetDefaultSetting("App:OSPlatform", "Linux");
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            builder.SetDefaultSetting("App:OSPlatform", "Windows");
        }



        return builder;

    }
}
