/*
 * Turns a generic host builder wrapping a WebAssemblyHostBuilder into the platform's browser host.
 * UseBlazorAsync stores shared values in Properties and then runs the other steps in a fixed
 * order. Configuration files are loaded first, asynchronously, and inserted ahead of existing
 * sources. Default settings are then derived from the main assembly and the base address, and
 * after that logging and services are registered. Every step casts the builder to
 * PlatformBlazorHostBuilder, so it only works on that type.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Platform.Hosting;

using System;
using System.Collections.Generic;
using System.Linq;
using global::Platform.Hosting.Configuration;

public static class BlazorIHostBuilderExtensions {
    /// <summary>
    /// Properties must be filled before UsePlatformBlazorSettings, which reads "MainAssembly" back
    /// and casts it to Assembly. The same settings object stored under "DefaultSettings" is also
    /// passed on as the lowest-priority configuration source.
    /// </summary>
    public static async Task<IHostBuilder> UseBlazorAsync(this IHostBuilder hostBuilder, Assembly mainAssembly, CancellationToken cancellationToken) {
        var settings = new DefaultSettingsConfigurationSource();
        hostBuilder.Properties["MainAssembly"] = mainAssembly;
        hostBuilder.Properties["Arguments"] = Array.Empty<string>();
        hostBuilder.Properties["DefaultSettings"] = settings;
        hostBuilder.Properties["Assemblies"] = new System.Collections.Generic.List<string>();
        // The configuration files are fetched here, before the builder is returned. Later steps
        // therefore see the files already loaded rather than loading them lazily.
        await hostBuilder.UsePlatformBlazorConfigurationAsync(settings, mainAssembly, cancellationToken);
        hostBuilder.UsePlatformBlazorSettings();
        hostBuilder.UsePlatformBlazorLogging();
        hostBuilder.UsePlatformBlazorServices();
        return hostBuilder;
    }
    public static IHostBuilder UsePlatformBlazorServices(this IHostBuilder hostBuilder) {
        hostBuilder.ConfigureServices((context, services) => {
            // The background task and the browser exit handler are registered as singletons. The
            // hosts start IHostedService instances themselves when they run.
            services.AddSingleton<IHostedService, BlazorBackgroundTask>();
            services.AddSingleton<IHostExit, BlazorExit>();
            var webAssemblyHostBuilder = ((PlatformBlazorHostBuilder)hostBuilder).WebAssemblyHostBuilder;
        });
        return hostBuilder;
    }

    private static string GetJsonWindowVariable(this IHostBuilder hostBuilder, string name) {
        try {
            // Only IJSRuntime registrations made as ready instances are considered. The instance
            // must also support in-process calls, because the call below is synchronous.
            var jsRuntime = ((PlatformBlazorHostBuilder)hostBuilder).WebAssemblyHostBuilder
                .Services.Where(s => s.ServiceType == typeof(Microsoft.JSInterop.IJSRuntime) && s.ImplementationInstance != null)
                .Select(s => s.ImplementationInstance as Microsoft.JSInterop.IJSInProcessRuntime)
                .FirstOrDefault();
            if (jsRuntime is null) {
                return null;
            }
            // Calls the JavaScript function with this name and no arguments. A missing runtime, a
            // missing function or any exception from the call gives null.
            return jsRuntime.Invoke<string>(name);
        } catch (Exception) {
            return null;
        }
    }

    private static async Task<JsonStreamConfigurationSource> LoadConfigurationStreamAsync(this IHostBuilder hostBuilder, Assembly mainAssembly, string name, CancellationToken cancellationToken) {
        var builder = ((PlatformBlazorHostBuilder)hostBuilder).WebAssemblyHostBuilder;
        // The embedded resource in the main assembly is tried first. When there is no assembly or
        // no match, the file is fetched over HTTP, and null results only if both fail.
        return (mainAssembly is null ? null : await builder.GetJsonStreamConfigurationSourceAsync(mainAssembly, name, cancellationToken)) ?? await builder.GetJsonStreamConfigurationSourceAsync(name, cancellationToken);
    }

    private static async Task<JsonStreamConfigurationSource> LoadHostNameConfigurationStreamAsync(this IHostBuilder hostBuilder, Assembly mainAssembly, CancellationToken cancellationToken) {
        // For example, if GetHostName returns "localhost", the file looked for is
        // "appsettings.localhost.json". An empty or failing result skips the host-specific file.
        var hostName = GetJsonWindowVariable(hostBuilder, "GetHostName");
        if (string.IsNullOrEmpty(hostName)) {
            return null;
        }
        return await LoadConfigurationStreamAsync(hostBuilder, mainAssembly, $"appsettings.{hostName}.json", cancellationToken);
    }

    public static async Task<IHostBuilder> UsePlatformBlazorConfigurationAsync(this IHostBuilder hostBuilder, DefaultSettingsConfigurationSource source, Assembly mainAssembly, CancellationToken cancellationToken) {
        var webAssemblyHostBuilder = ((PlatformBlazorHostBuilder)hostBuilder).WebAssemblyHostBuilder;
        var hostNameSettingsSource = await LoadHostNameConfigurationStreamAsync(hostBuilder, mainAssembly, cancellationToken);
        var defaultSettingsFileSource = await LoadConfigurationStreamAsync(hostBuilder, mainAssembly, $"appsettings.default.json", cancellationToken);
        // Each source goes to index 0, so the last one inserted ends up lowest. The final order is
        // defaults, then appsettings.default.json, then the host-name file, then the existing
        // sources. A key in the host-name file therefore overrides the same key in the default
        // file.
        hostBuilder.ConfigureAppConfiguration(configBuilder => {
            if (hostNameSettingsSource != null) {
                BlazorIConfigurationBuilderExtensions.Insert(configBuilder, 0, hostNameSettingsSource);
            }
            if (defaultSettingsFileSource != null) {
                BlazorIConfigurationBuilderExtensions.Insert(configBuilder, 0, defaultSettingsFileSource);
            }
            if (source != null) {
                BlazorIConfigurationBuilderExtensions.Insert(configBuilder, 0, source);
            }
        });

        return hostBuilder;
    }

    public static IHostBuilder UsePlatformBlazorLogging(this IHostBuilder hostBuilder) {
        hostBuilder.ConfigureLogging((context, builder) => {
            builder.InitializePlatformBlazorLogging(context);
        });
        return hostBuilder;
    }

    public static IHostBuilder UsePlatformBlazorSettings(this IHostBuilder hostBuilder) {
        // The main assembly read here is the one stored by UseBlazorAsync. If the property was
        // never set, the lookup throws.
        var blazorHostBuilder = (PlatformBlazorHostBuilder)hostBuilder;
        var assembly = (Assembly)hostBuilder.Properties["MainAssembly"];
        var assemblyName = assembly.GetName();
        var version = assemblyName.Version ?? new();
        var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
        var description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
        var companyName = company ?? "";
        // When there is no product attribute, the product name falls back to the assembly name,
        // and then to an empty string.
        var productName = product ?? (assemblyName.Name ?? "");
        var hostName = "Browser";
        // A new GUID is made on every build, so each app start gets its own instance name.
        var instanceName = Guid.NewGuid().ToCompactString();
        var serviceName = "wasm";
        // The service name is chosen in priority order: the attribute wins, then the first
        // dot-separated part of the assembly name, then "wasm". For example, assembly
        // "Shop.Client" with no attribute gives "Shop".
        var defaultServiceName = assemblyName.Name?.Split('.')?.FirstOrDefault();
        if (!string.IsNullOrEmpty(defaultServiceName)) {
            serviceName = defaultServiceName;
        }
        var assemblyServiceName = assembly.GetCustomAttribute<ServiceNameAttribute>()?.Name;
        if (!string.IsNullOrEmpty(assemblyServiceName)) {
            serviceName = assemblyServiceName;
        }
        var hostFullName = string.Join(":", new string[] { serviceName, hostName, instanceName }.Where(i => !string.IsNullOrWhiteSpace(i)));

        var uriBuilder = new UriBuilder(new Uri(blazorHostBuilder.WebAssemblyHostBuilder.HostEnvironment.BaseAddress));
        hostBuilder.SetDefaultSetting("Logging:IsEnabled", "true");
        hostBuilder.SetDefaultSetting("Logging:BackgroundQueueSize", "0");
        hostBuilder.SetDefaultSetting("Logging:IncludeScopes", "false");
        hostBuilder.SetDefaultSetting("Logging:LogLevel:Default", "Information");
        hostBuilder.SetDefaultSetting("Logging:Http:IsEnabled", "true");
        hostBuilder.SetDefaultSetting("Logging:Http:Address", $"{blazorHostBuilder.WebAssemblyHostBuilder.HostEnvironment.BaseAddress}");
        hostBuilder.SetDefaultSetting("Logging:Http:FlushPeriod", "00:00:05");
        hostBuilder.SetDefaultSetting("Logging:Console:IsEnabled", $"true");
        hostBuilder.SetDefaultSetting("Logging:Blazor:IsEnabled", $"true");
        hostBuilder.SetDefaultSetting("Logging:Blazor:FlushPeriod", "00:00:00");
        hostBuilder.SetDefaultSetting("Logging:Blazor:BackgroundQueueSize", "0");

        hostBuilder.SetDefaultSetting("App:Environment", $"{blazorHostBuilder.WebAssemblyHostBuilder.HostEnvironment.Environment}");
        hostBuilder.SetDefaultSetting("App:BaseAddress", $"{blazorHostBuilder.WebAssemblyHostBuilder.HostEnvironment.BaseAddress}");
        hostBuilder.SetDefaultSetting("App:Version", $"{version}");
        hostBuilder.SetDefaultSetting("App:BaseScheme", uriBuilder.Scheme);
        hostBuilder.SetDefaultSetting("App:BaseHostname", uriBuilder.Host);
        // Slashes are trimmed and one trailing slash is added. A base path of "/app/" becomes
        // "app/", and a root path becomes "/".
        hostBuilder.SetDefaultSetting("App:BasePath", uriBuilder.Path.Trim('/') + "/");
        // A Uri with a known scheme reports its default port, such as 443 for https. The key is
        // only skipped when the port is undefined.
        if (uriBuilder.Port > 0) {
            hostBuilder.SetDefaultSetting("App:BasePort", uriBuilder.Port.ToString());
        }
        hostBuilder.SetDefaultSetting("App:CompanyName", companyName);
        hostBuilder.SetDefaultSetting("App:ProductName", productName);
        hostBuilder.SetDefaultSetting("App:Title", title);
        if (!string.IsNullOrWhiteSpace(serviceName)) {
            blazorHostBuilder.SetDefaultSetting("App:ServiceName", serviceName);
        }
        if (!string.IsNullOrWhiteSpace(hostName)) {
            blazorHostBuilder.SetDefaultSetting("App:HostName", hostName);
        }
        if (!string.IsNullOrWhiteSpace(instanceName)) {
            blazorHostBuilder.SetDefaultSetting("App:InstanceName", instanceName);
        }
        // Stored as a template string naming the three App keys, not as the computed colon-joined
        // value.
        blazorHostBuilder.SetDefaultSetting("App:HostFullName", "{:App:ServiceName}:{:App:HostName}:{:App:InstanceName}");
        if (description != null) {
            hostBuilder.SetDefaultSetting("App:Description", description);
        }
        hostBuilder.SetDefaultSetting("App:OSPlatform", "Wasm");

        return hostBuilder;
    }
}
