/*
 * Finds every concrete class in an assembly that implements IConfigureServices, creates it, and
 * lets it add services with the shared context. The Type overload uses that type's assembly; with
 * no assembly, the calling assembly is used.
 */
using System;
using System.Linq;
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;

namespace Platform.DependencyInjection;

public static class ModuleRegistration
{
    public static IServiceCollection AddModulesInAssembly(this IServiceCollection services, IConfigureServicesContext context, Type type)
    {
        return AddModulesInAssembly(services, context, type.Assembly);
    }

    public static IServiceCollection AddModulesInAssembly(this IServiceCollection services, IConfigureServicesContext context, Assembly? assembly = null)
    {
        assembly = assembly ?? Assembly.GetCallingAssembly();

        // Each module is created through Activator, so it needs a public parameterless
        // constructor.
        foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && typeof(IConfigureServices).IsAssignableFrom(t)))
        {
            ((IConfigureServices)Activator.CreateInstance(type)!).ConfigureServices(context, services);
        }

        return services;
    }
}
