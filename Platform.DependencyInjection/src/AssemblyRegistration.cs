/*
 * Runs each registration callback of the configure-services context, in the context's order,
 * against one assembly, and returns the same collection for chaining.
 */
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;

namespace Platform.DependencyInjection;

public static class AssemblyRegistration
{
    public static IServiceCollection AddAssembly(this IServiceCollection collection, IConfigureServicesContext context, Type type)
    {
        return AddAssembly(collection, context, type.Assembly);
    }

    public static IServiceCollection AddAssembly(this IServiceCollection collection, IConfigureServicesContext context, Assembly? assembly = null)
    {
        // Without an assembly, the assembly that called this method is scanned.
        assembly ??= Assembly.GetCallingAssembly();

        foreach (var registration in context.Registrations)
        {
            registration.Invoke(collection, context, assembly);
        }
        return collection;
    }
}
