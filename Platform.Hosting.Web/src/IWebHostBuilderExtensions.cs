/*
 * Sets up a generic host for a web application by running a fixed chain of platform setup calls,
 * then registering console initialization, exit handling and a hosted background service. Also
 * works out the content root, from an argument, the executable's directory or the working
 * directory, and reads the web root from an argument.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using System.IO;

namespace Platform.Hosting
{
    public static class IWebHostBuilderExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IHostBuilder UseWeb(this IHostBuilder hostBuilder, Assembly mainAssembly = null)
        {
            hostBuilder.UsePlatform(mainAssembly);
            hostBuilder.UsePlatformConsoleSettings();
            hostBuilder.UsePlatformConsoleConfiguration(mainAssembly);
            hostBuilder.UseConfigurationVariables();
            hostBuilder.UsePlatformConsoleLogging();
            // Scope validation is on only when the hosting environment is Development.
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
            hostBuilder.AddAssembly(typeof(IWebHostBuilderExtensions).Assembly);
            return hostBuilder;
        }
        public static string GetContentRoot()
        {
            var contentRoot = CommandLineArguments.GetFirstByName("ContentRoot");
            var binPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            bool isInputRedirected = System.Console.IsInputRedirected;
            String basePath = null;
            // With redirected input, the folder holding the process executable becomes the base
            // path.
            if (isInputRedirected)
            {
                basePath = binPath;
            }
            // An explicit ContentRoot argument wins even when input is redirected, because it is
            // checked second and overwrites basePath.
            if (contentRoot != null)
            {
                basePath = contentRoot;
            }
            // With neither a ContentRoot argument nor redirected input, the current working
            // directory is used.
            return basePath ?? Directory.GetCurrentDirectory();
        }
        public static string GetWebRoot()
        {
            return CommandLineArguments.GetFirstByName("WebRoot");
        }
    }
}
