/*
 * Provides two entry points for console hosts. One returns a HostBuilder set up by UseConsole for
 * a main assembly. The other builds configuration outside a running host, layering the builder's
 * default settings under appsettings files from the current directory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using Platform.Hosting.Configuration;

using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Platform.Hosting;

public class PlatformConsoleApplication
{
    #region Clean Console Wrapper
    
    /// <summary>
    /// NoInlining keeps this method as its own stack frame. GetCallingAssembly, the last fallback
    /// when no assembly is given and there is no entry assembly, then reports the caller's
    /// assembly.
    /// </summary>
    [MethodImpl(methodImplOptions: MethodImplOptions.NoInlining)]
    public static IHostBuilder CreateBuilder(Assembly? assembly = default) =>
        new HostBuilder().UseConsole(mainAssembly: assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());
   
    /// <summary>
    /// Later sources override earlier ones in this order: default settings, the required
    /// appsettings.default.json, then the optional appsettings.json and
    /// appsettings.Development.json. The cast throws if the "DefaultSettings" property holds
    /// another type.
    /// </summary>
    public static IConfiguration CreateDesignTimeConfiguration(Assembly? assembly = default) =>
        new ConfigurationBuilder()
                    .SetBasePath(basePath: Directory.GetCurrentDirectory())
                    .Add(source: (DefaultSettingsConfigurationSource)new HostBuilder().UseConsole(mainAssembly: assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).Properties["DefaultSettings"])
                    .AddJsonFile(path: $"appsettings.default.json")
                    .AddJsonFile(path: $"appsettings.json", optional: true)
                    .AddJsonFile(path: $"appsettings.Development.json", optional: true)
                    .Build();
    #endregion
}
