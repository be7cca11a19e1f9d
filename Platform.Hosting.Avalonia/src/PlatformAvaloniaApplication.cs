/*
 * Entry points for an Avalonia application: one creates a host builder, the other builds a
 * configuration for design time without running a host. Both call UseAvalonia with the given
 * assembly, falling back to the entry assembly and then to the calling assembly. NoInlining keeps
 * CreateBuilder in its own stack frame, so GetCallingAssembly sees the method that called it.
 */
using Platform.Hosting.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Avalonia.Controls.ApplicationLifetimes;
using System.Reflection;
using System.Runtime.CompilerServices;


namespace Platform.Hosting;

public class PlatformAvaloniaApplication
{

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IHostBuilder CreateBuilder(Avalonia.Application application, Assembly? assembly = null)
    {
        // A direct cast, which throws if the lifetime is of another kind. A null lifetime stays
        // null, and UseAvalonia then registers no lifetime services.
        var lifetime = (IControlledApplicationLifetime)application.ApplicationLifetime; 
        var builder = new HostBuilder().UseAvalonia(lifetime, assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());
        return builder;
    }





    public static IConfiguration CreateDesignTimeConfiguration(IControlledApplicationLifetime lifetime, Assembly? assembly = null )
    {
        var builder = new HostBuilder().UseAvalonia(lifetime, assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());

        // Only the default settings filled by UseAvalonia are reused here, and the files are read
        // from the current directory. appsettings.default.json is not optional, so Build throws if
        // it is missing.
        var defaultsettings = (DefaultSettingsConfigurationSource)builder.Properties["DefaultSettings"];

        var configbuilder = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .Add(defaultsettings)
            .AddJsonFile("appsettings.default.json" )
            .AddJsonFile("appsettings.json" ,true)
            .AddJsonFile("appsettings.Development.json" , true)
            ;
        return configbuilder.Build();
    }

}
