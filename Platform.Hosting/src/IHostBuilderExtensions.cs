/*
 * Extends IHostBuilder with the platform's setup and run sequence. UsePlatform seeds shared state
 * in hostBuilder.Properties under HostBuilderKeys, and SetDefaultSetting reads that state, so it
 * needs UsePlatform to run first. Several methods only queue ConfigureServices or
 * ConfigureAppConfiguration callbacks, which run later, in registration order, during Build.
 * BuildPlatform builds the host and passes its services to ServiceHost. RunPlatformAsync then
 * hands the built host to the IHost extensions that start it, wait for it and exit it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Hosting.Configuration;
using Platform.Logging;

namespace Platform.Hosting
{
    public static class IHostBuilderExtensions
    {
        public static IHostBuilder UsePlatform(this IHostBuilder hostBuilder, System.Reflection.Assembly mainAssembly)
        {
            var defaultSettings = new DefaultSettingsConfigurationSource();
            
            // Arguments starts as an empty array and Assemblies as an empty list. Registrations is
            // left unset, so AddAssembly does nothing until UseRegistration has been called.
            hostBuilder.Properties[HostBuilderKeys.MainAssembly] = mainAssembly;
            hostBuilder.Properties[HostBuilderKeys.Arguments] = Array.Empty<string>();
            hostBuilder.Properties[HostBuilderKeys.DefaultSettings] = defaultSettings;
            hostBuilder.Properties[HostBuilderKeys.Assemblies] = new System.Collections.Generic.List<string>();

            hostBuilder.UsePlatformServices();

            return hostBuilder;
        }
        
        public static IHostBuilder AddInteractiveConfiguration(this IHostBuilder hostBuilder)
        {
            var source = new InteractiveConfigurationSource();

            // One source instance is both added to the configuration and asked for the provider
            // that is registered as IInteractiveConfigurationProvider.
            hostBuilder.ConfigureAppConfiguration((c,b) =>
            {
                b.Add(source);
            });
            
            hostBuilder.ConfigureServices((c,s) =>
            {
                s.AddSingleton<IInteractiveConfigurationProvider>(source.GetProvider());
            });

            return hostBuilder;
        }
        
        public static IHostBuilder UsePlatformServices(this IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureServices((context,services) =>
            {
                // The cast throws InvalidCastException unless the host's configuration is an
                // IConfigurationRoot.
                var configuration = (IConfigurationRoot)context.Configuration;
                // The unwrapped root stays resolvable as IConfigurationRoot, while IConfiguration
                // is replaced with the wrapper below.
                services.AddSingleton(configuration);

                var platformConfiguration = configuration.UseVariables();
                // Setting context.Configuration makes InitializePlatformServices and every later
                // ConfigureServices callback read through the wrapper.
                context.Configuration = platformConfiguration;
                
                services.InitializePlatformServices(context);

                var descriptor = new ServiceDescriptor(typeof(IConfiguration), platformConfiguration);
                // Replace removes the first existing IConfiguration registration and adds the
                // wrapper, so resolving IConfiguration yields the wrapped instance.
                services.Replace(descriptor);
            });

            return hostBuilder;
        }

        public static IServiceCollection InitializePlatformServices(this IServiceCollection services, HostBuilderContext context)
        {
            // Binds PlatformOptions to the App section. The values are read when the options are
            // first resolved, not here.
            services.Configure<PlatformOptions>(context.Configuration.GetSection("App"));
            return services;
        }

        public static IHostBuilder SetDefaultSetting(this IHostBuilder hostBuilder, string name, string value)
        {
            // Fails unless UsePlatform has stored the source. The value goes straight into the
            // provider, not through a queued callback.
            var defaultSettings = (DefaultSettingsConfigurationSource) hostBuilder.Properties[HostBuilderKeys.DefaultSettings];
            var provider = defaultSettings.GetProvider();
            provider.Set(name, value);
            return hostBuilder;
        }

        /// <summary>
        /// Swaps the host's configuration for one that expands {:Section:Key} variables.
        /// </summary>
        public static IHostBuilder UseConfigurationVariables(this IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureServices((context, services) =>
            {
                // Same wrapping as UsePlatformServices, but it neither registers the raw root nor
                // binds PlatformOptions.
                var configuration = ((IConfigurationRoot)context.Configuration).UseVariables();
                context.Configuration = configuration;
                services.Replace(new ServiceDescriptor(typeof(IConfiguration), configuration));
            });
            return hostBuilder;
        }

        /// <summary>
        /// Adds a registration that AddAssembly runs for each assembly added after this call.
        /// </summary>
        public static IHostBuilder UseRegistration(this IHostBuilder hostBuilder, ServiceRegistrationDelegate registration)
        {
            // The list is created on first use and kept in Properties, so registrations pile up
            // across calls.
            if (!hostBuilder.Properties.TryGetValue(HostBuilderKeys.Registrations, out var registrations))
                hostBuilder.Properties[HostBuilderKeys.Registrations] = registrations = new List<ServiceRegistrationDelegate>();
            ((List<ServiceRegistrationDelegate>)registrations).Add(registration);
            return hostBuilder;
        }

        /// <summary>
        /// Runs the registrations on the assembly (the caller's when none is given) when the
        /// services are configured; with no registrations it does nothing.
        /// </summary>
        public static IHostBuilder AddAssembly(this IHostBuilder hostBuilder, Assembly? assembly = null)
        {
            // GetCallingAssembly is evaluated inside this call, so the default is the assembly
            // whose code called AddAssembly.
            assembly ??= Assembly.GetCallingAssembly();
            // Checked now, at call time: an AddAssembly made before any UseRegistration queues
            // nothing and is never revisited.
            if (!hostBuilder.Properties.ContainsKey(HostBuilderKeys.Registrations))
                return hostBuilder;
            // The assembly is captured now but handled when services are configured during Build,
            // together with the builder and its context.
            hostBuilder.ConfigureServices((context, services) => services.AddAssembly(new PlatformBuilderContext(hostBuilder, context), assembly));
            return hostBuilder;
        }

        /// <summary>
        /// Build a platform host
        /// </summary>
        public static IHost BuildPlatform(this IHostBuilder hostBuilder, CancellationToken cancellationToken = default)
        {
            var host = hostBuilder.Build();
            
            var loggerFactory = host.Services.GetService<ILoggerFactory>();
            // Logging is optional. With no ILoggerFactory registered, logger stays null and the
            // messages are skipped.
            var logger = loggerFactory?.CreateLogger("Program");
            
            logger?.Critical("Starting application");

            logger?.Debug("Host set application service providers");
            // Runs after Build, so ServiceHost receives the host's final service provider.
            ServiceHost.SetProvider(host.Services);
            
            return host;
        }

        /// <summary>
        /// Build and Run a platform host
        /// </summary>
        public static Task<IHost> RunPlatformAsync(this IHostBuilder hostBuilder, CancellationToken cancellationToken = default) => hostBuilder.RunPlatformAsync(true, cancellationToken);
        /// <summary>
        /// runHandlers chooses whether start and exit handlers run; the overload above always
        /// passes true.
        /// </summary>
        public static async Task<IHost> RunPlatformAsync(this IHostBuilder hostBuilder, bool runHandlers, CancellationToken cancellationToken = default)
        {
            // Builds synchronously, then starts, waits and exits through
            // IHostExtensions.RunPlatformAsync. That call's exit code is discarded and the host is
            // returned.
            var host = hostBuilder.BuildPlatform(cancellationToken);

            await host.RunPlatformAsync(runHandlers, cancellationToken);
            
            return host;
        }
    }
}
