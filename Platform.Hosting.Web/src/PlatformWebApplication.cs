/*
 * Creates the platform's web host builder, and separately a configuration for design-time tools.
 * CreateBuilder feeds process arguments and computed content and web roots into
 * WebApplication.CreateBuilder, then applies the platform web setup. CreateDesignTimeConfiguration
 * runs console setup on a throwaway HostBuilder only to obtain its default settings source.
 */
using System.Runtime.CompilerServices;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Platform.Hosting.Configuration;

namespace Platform.Hosting;

public class PlatformWebApplication
{
    /// <summary>Initializes a new instance of the <see cref="WebApplicationBuilder"/> class with preconfigured defaults.</summary>
    /// <returns>The initialized <see cref="WebApplicationBuilder"/>.</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static WebApplicationBuilder CreateBuilder(Assembly? assembly = null)
    {
        WebApplicationOptions options = new()
        {
            // Without the executable path, which a command-line provider would read as a key on Linux.
            Args = Environment.GetCommandLineArgs().Skip(1).ToArray(),
            ContentRootPath = WebIHostBuilderExtensions.GetContentRoot(),
            WebRootPath = WebIHostBuilderExtensions.GetWebRoot()
        };
        WebApplicationBuilder builder = WebApplication.CreateBuilder(options);
        // The assembly falls back to the entry assembly, then the caller's; NoInlining keeps this
        // frame so GetCallingAssembly names the real caller.
        builder.Host.UseWeb(assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());
        return builder;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IConfiguration CreateDesignTimeConfiguration(Assembly? assembly = null)
    {
        HostBuilder hostBuilder = new();
        hostBuilder.UseConsole(assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());
        // Throws unless UseConsole stored a DefaultSettingsConfigurationSource under this key.
        DefaultSettingsConfigurationSource settingsSource = (DefaultSettingsConfigurationSource)hostBuilder.Properties["DefaultSettings"];
        // Later sources override earlier ones; only appsettings.default.json is required.
        return new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .Add(settingsSource)
            .AddJsonFile("appsettings.default.json")
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings.Development.json", optional: true)
            .Build();
    }
}
