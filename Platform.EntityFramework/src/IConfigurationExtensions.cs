// ReSharper disable once CheckNamespace

using Microsoft.Extensions.Configuration;

namespace Platform.EntityFramework;

public static class IConfigurationExtensions
{
    public static DatabaseOptions GetDatabaseOptions(this IConfiguration configuration, string section)
    {
        // A missing section makes Get return null, so a fresh default object is used and still
        // receives the fallbacks below.
        var options = configuration.GetSection(section).Get<DatabaseOptions>() ?? new();

        // Values from the section win, and App settings fill only those left null.
        options.ServiceName = options.ServiceName ?? configuration.GetValue<string>("App:ServiceName");
        // Only the host name has a final fallback, the machine name.
        options.HostName = options.HostName ?? configuration.GetValue("App:HostName", Environment.MachineName);
        options.InstanceName = options.InstanceName ?? configuration.GetValue<string>("App:InstanceName");

        return options;
    }
}
