/*
 * Supplies the platform's web host setup and the content and web root paths read from the command
 * line. UseWeb applies the platform and console settings, configuration, logging and lifetime in
 * that order, validates scopes only in Development, and registers the console initializer, exit
 * handler and background service.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting;

public static class WebIHostBuilderExtensions
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IHostBuilder UseWeb(this IHostBuilder hostBuilder, Assembly? mainAssembly = null)
    {
        hostBuilder.UsePlatform(mainAssembly);
        hostBuilder.UsePlatformConsoleSettings();
        hostBuilder.UsePlatformConsoleConfiguration(mainAssembly);
        hostBuilder.UsePlatformConsoleLogging();
        hostBuilder.UseDefaultServiceProvider((context, options) =>
        {
            options.ValidateScopes = context.HostingEnvironment.IsDevelopment();
        });
        hostBuilder.UsePlatformConsoleLifetime();
        hostBuilder.ConfigureServices((context, services) =>
        {
            services.AddTransient<IInitializeTask, ConsoleInitializer>();
            services.AddSingleton<IHostExit, ConsoleExit>();
            services.AddHostedService<ConsoleHostBackgroundTask>();
        });
        return hostBuilder;
    }

    /// <summary>
    /// Data from arguments ContentRoot then startup application
    /// </summary>
    public static string GetContentRoot()
    {
        string? contentRoot = CommandLineArguments.GetFirstByName("ContentRoot");
        string? binPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName);
        bool isService = System.Console.IsInputRedirected;
        string? contentPath = default;
        // A ContentRoot argument wins, then the executable's directory when input is redirected,
        // else the current directory; e.g. no argument, redirected input and executable
        // /srv/app/web give /srv/app.
        if (isService)
        {
            contentPath = binPath;
        }
        if (contentRoot is not null)
        {
            contentPath = contentRoot;
        }
        return contentPath ?? Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Data from arguments WebRoot then startup application
    /// </summary>
    public static string? GetWebRoot()
    {
        // Null when no WebRoot argument is given.
        return CommandLineArguments.GetFirstByName("WebRoot");
    }
}
