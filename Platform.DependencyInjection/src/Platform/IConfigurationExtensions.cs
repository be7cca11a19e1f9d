/*
 * Walks configuration by colon-separated paths, where a leading colon restarts at the root. The
 * root is the configuration itself when it is one; otherwise it is read by reflection from the
 * instance's private _root field.
 */
using Microsoft.Extensions.Configuration;

using System.Reflection;

namespace Platform;

public static class IConfigurationExtensions
{
    public static IConfigurationRoot GetConfigurationRoot(this IConfiguration configuration)
    {
        return configuration as IConfigurationRoot ?? configuration.GetRoot()!;
    }

    static IConfigurationRoot? GetRoot(this IConfiguration configuration)
    {
        return (IConfigurationRoot?)configuration.GetType().GetField("_root", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(configuration);
    }

    public static IConfiguration GetPath(this IConfiguration configuration, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return configuration;
        }

        if (path.StartsWith(":"))
        {
            // TrimStart drops every leading colon, so "::A:B" walks A then B from the root.
            path = path.TrimStart(':');
            configuration = configuration.GetConfigurationRoot();
        }

        foreach (var segment in path.Split(":"))
        {
            configuration = configuration.GetSection(segment);

            if (configuration is null)
            {
                break;
            }
        }

        return configuration!;
    }
}
