/*
 * Keeps one concrete registration per implementation type. When an implementation is already
 * registered under another service, the new service is added as a factory that resolves the first
 * registration's service type, so both reach the same registration; repeats of an exact mapping
 * are skipped.
 */
using System;
using System.Linq;

using Microsoft.Extensions.DependencyInjection;

namespace Platform.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds TypeMapper as ITypeMapper unconditionally; a second call adds another descriptor, and
    /// the last one wins on single resolution.
    /// </summary>
    public static IServiceCollection AddTypeMapper(this IServiceCollection collection)
    {
        return collection.AddSingleton<ITypeMapper, TypeMapper>();
    }

    internal static IServiceCollection Add(this IServiceCollection collection, ServiceLifetime scope, Type service, Type implementation)
    {
        // The exact mapping is already present, matched by implementation type or by a stored
        // instance's runtime type, so nothing is added.
        if (collection.Any(b =>
            (b.ImplementationType == implementation || b.ImplementationInstance?.GetType() == implementation) &&
            b.ServiceType == service))
        {
            return collection;
        }

        // Example: with Foo registered for IFoo, Add(Singleton, IBar, Foo) registers IBar as a
        // forward resolving IFoo instead of a second Foo.
        var serviceDescriptor = collection.FirstOrDefault(b => b.ImplementationType == implementation || b.ImplementationInstance?.GetType() == implementation);

        if (serviceDescriptor != null)
        {
            // The forward takes the lifetime passed here, not the found descriptor's.
            return collection.Resolve(scope, service, serviceDescriptor.ServiceType);
        }

        // A lifetime outside the three members adds nothing.
        switch (scope)
        {
            case ServiceLifetime.Singleton:
                collection.AddSingleton(service, implementation);
                break;
            case ServiceLifetime.Scoped:
                collection.AddScoped(service, implementation);
                break;
            case ServiceLifetime.Transient:
                collection.AddTransient(service, implementation);
                break;
        }

        return collection;
    }

    internal static IServiceCollection Add(this IServiceCollection collection, ServiceLifetime scope, Type implementation)
    {
        // Only an existing self-registration stops this; a Foo registered under IFoo does not, so
        // a separate Foo descriptor is added.
        if (collection.Any(b =>
            (b.ImplementationType == implementation || b.ImplementationInstance?.GetType() == implementation) &&
            b.ServiceType == implementation))
        {
            return collection;
        }

        switch (scope)
        {
            case ServiceLifetime.Singleton:
                collection.AddSingleton(implementation);
                break;
            case ServiceLifetime.Scoped:
                collection.AddScoped(implementation);
                break;
            case ServiceLifetime.Transient:
                collection.AddTransient(implementation);
                break;
        }

        return collection;
    }

    /// <summary>
    /// Adds a factory that forwards service to the existing implementation registration. The check
    /// finds an earlier forward of service to the same implementation through the factory's target,
    /// so no duplicate is added.
    /// </summary>
    internal static IServiceCollection Resolve(this IServiceCollection collection, ServiceLifetime scope, Type service, Type implementation)
    {
        if (collection.Any(b =>
            b.ServiceType == service &&
            b.ImplementationFactory?.Target is Forward forward && forward.Implementation == implementation))
        {
            return collection;
        }

        switch (scope)
        {
            case ServiceLifetime.Singleton:
                collection.AddSingleton(service, new Forward(implementation).Get);
                break;
            case ServiceLifetime.Scoped:
                collection.AddScoped(service, new Forward(implementation).Get);
                break;
            case ServiceLifetime.Transient:
                collection.AddTransient(service, new Forward(implementation).Get);
                break;
        }

        return collection;
    }

    /// <summary>
    /// Stored as the factory delegate's target, which is how Resolve recognizes its own earlier
    /// forwards.
    /// </summary>
    private sealed record Forward(Type Implementation)
    {
        public object Get(IServiceProvider f) => f.GetRequiredService(Implementation);
    }
}
