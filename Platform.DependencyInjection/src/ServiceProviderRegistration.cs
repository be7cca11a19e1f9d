/*
 * For an assembly that ServiceProviderRegistrationService.ShouldAddAssembly accepts, adds a
 * singleton registration service built from that assembly, and later hands a built provider to
 * every such service. SetApplicationServiceProviders and SetInitializationServiceProviders each
 * resolve all registered services from the provider they are given and pass that same provider to
 * them. They therefore reach only assemblies registered in that provider's collection.
 */
using System;
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;

using Platform.DependencyInjection.Services;

namespace Platform.DependencyInjection;

public static class ServiceProviderRegistration
{
    public static IServiceCollection SetServiceProvidersInAssembly(this IServiceCollection collection, IConfigureServicesContext context, Assembly assembly)
    {
        if (ServiceProviderRegistrationService.ShouldAddAssembly(assembly))
        {
            collection.AddSingleton<IServiceProviderRegistrationService>(new ServiceProviderRegistrationService(assembly));
        }

        return collection;
    }

    public static void SetApplicationServiceProviders(this IServiceProvider applicationProvider)
    {
        foreach (var service in applicationProvider.GetServices<IServiceProviderRegistrationService>())
        {
            service.SetApplicationServiceProvider(applicationProvider);
        }
    }

    public static void SetInitializationServiceProviders(this IServiceProvider initializationProvider)
    {
        foreach (var service in initializationProvider.GetServices<IServiceProviderRegistrationService>())
        {
            service.SetInitializationServiceProvider(initializationProvider);
        }
    }
}
