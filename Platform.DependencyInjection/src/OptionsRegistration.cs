/*
 * Binds options classes to configuration. For each concrete class with
 * OptionsRegistrationAttribute, Configure<TOptions>(IServiceCollection, IConfiguration) is called
 * once per attribute, with a section picked from the attribute's Section path. Overloads take the
 * assembly directly or through a contained type, default to the calling assembly, or take the
 * configuration from a context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Platform.DependencyInjection;

public static class OptionsRegistration
{
    public static IServiceCollection ConfigureOptionsInAssembly(
        IServiceCollection collection,
        IConfigureServicesContext context,
        Assembly assembly)
    {
        return ConfigureOptionsInAssembly(collection, context.Configuration, assembly);
    }

    public static IServiceCollection ConfigureOptionsInAssembly(
        this IServiceCollection collection,
        IConfiguration configuration,
        Type type)
    {
        return ConfigureOptionsInAssembly(collection, configuration, type.Assembly);
    }

    public static IServiceCollection ConfigureOptionsInAssembly(
        this IServiceCollection collection,
        IConfiguration configuration,
        Assembly? assembly = null)
    {
        assembly = assembly ?? Assembly.GetCallingAssembly();

        // Found once and closed over each options class with MakeGenericMethod below.
        var method = typeof(Microsoft.Extensions.DependencyInjection.OptionsConfigurationServiceCollectionExtensions)
            .GetMethod(
                "Configure",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new Type[] { typeof(IServiceCollection), typeof(IConfiguration) },
                null)!;

        foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass))
        {
            // GetCustomAttributes returns an empty sequence rather than null, so classes without
            // the attribute simply bind nothing.
            if (type.GetCustomAttributes<OptionsRegistrationAttribute>(true) is IEnumerable<OptionsRegistrationAttribute> attributes)
            {
                foreach (var attribute in attributes)
                {
                    IConfiguration section = configuration;
                    string path = attribute.Section;

                    // A leading colon starts from the configuration root: ":Logging" binds the
                    // root's Logging section, while "Logging" binds that child of the given
                    // configuration.
                    if (!string.IsNullOrEmpty(path) && path.StartsWith(":"))
                    {
                        section = section.GetConfigurationRoot();
                        path = path[1..];
                    }

                    // An empty path binds the whole given configuration, and a lone colon binds
                    // the whole root.
                    if (!string.IsNullOrEmpty(path))
                    {
                        section = section.GetSection(path);
                    }

                    method.MakeGenericMethod(type).Invoke(null, new object?[] { collection, section });
                }
            }
        }

        return collection;
    }
}
