/*
 * Builds WPF host builders and a standalone design-time configuration, taking the target assembly
 * from the argument, else the entry assembly, else the calling assembly. The design-time path
 * reuses the default-settings source that UseWpf stores in the builder's properties.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Platform.Hosting.Configuration;

namespace Platform.Hosting
{
    public class PlatformWpfApplication
    {
        /// <summary>
        /// NoInlining keeps GetCallingAssembly pointing at this method's direct caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IHostBuilder CreateBuilder(Assembly assembly = null) => new HostBuilder().UseContentRoot(WpfIHostBuilderExtensions.GetContentRoot()).UseWpf(assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IConfiguration CreateDesignTimeConfiguration(Assembly assembly = null)
        {
            var builder = new HostBuilder().UseWpf(assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly());
            // Relies on UseWpf having stored a DefaultSettingsConfigurationSource under this key;
            // a missing key or a different type throws.
            var defaultSettingsConfigurationSource = (DefaultSettingsConfigurationSource)builder.Properties["DefaultSettings"];
            // Later sources override earlier ones. appsettings.default.json is required, so
            // building throws without it. Files resolve against the current directory, not the
            // content root.
            return new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .Add(defaultSettingsConfigurationSource)
                .AddJsonFile("appsettings.default.json")
                .AddJsonFile("appsettings.json", optional: true)
                .AddJsonFile("appsettings.Development.json", optional: true)
                .Build();
        }
    }
}
