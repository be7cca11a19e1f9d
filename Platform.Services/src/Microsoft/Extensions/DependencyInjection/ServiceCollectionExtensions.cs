using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.Services;

namespace Microsoft.Extensions.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds <see cref="TypeMapper"/> support to the collection.
    /// </summary>
    public static IServiceCollection AddTypeMapper(this IServiceCollection collection)
    {
        // The returned collection allows chaining, unlike nothing else here.
        return collection.AddSingleton<ITypeMapper, TypeMapper>();
    }

    /// <summary>
    /// Adds an implementation of the specified service type using the specified scope.
    /// </summary>
    /// <param name="collection">The service collection in use.</param>
    /// <param name="scope">The service lifetime scope to use.</param>
    /// <param name="service">The service type being added.</param>
    /// <param name="implementation">The service implementation type.</param>
    internal static IServiceCollection Add(
        this IServiceCollection collection,
        ServiceLifetime scope,
        Type service,
        Type implementation)
    {
        // skip when already added
        if (collection.Any(b => (b.ImplementationType == implementation || b.ImplementationInstance?.GetType() == implementation)
            && b.ServiceType == service))
        {
            return collection;
        }

        // when implementation has already been added, resolve it using the
        // specified service (note: this choice is intentional, because we're
        // resolving to the interface, not the class)
        var descriptor = collection.FirstOrDefault(b => b.ImplementationType == implementation
            || b.ImplementationInstance?.GetType() == implementation);

        if (descriptor is not null)
        {
            // The requested scope applies to the forwarding entry, not to the original
            // registration.
            return Resolve(collection,
                scope,
                service,
                descriptor.ServiceType);
        }

        // Any other lifetime value adds nothing and returns the collection unchanged.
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

    /// <summary>
    /// Adds a service using the specified scope.
    /// </summary>
    /// <param name="collection">The service collection in use.</param>
    /// <param name="scope">The service lifetime scope to use.</param>
    /// <param name="implementation">The service implementation type.</param>
    internal static IServiceCollection Add(
        this IServiceCollection collection,
        ServiceLifetime scope,
        Type implementation)
    {
        // skip when already added
        if (collection.Any(b => (b.ImplementationType == implementation || b.ImplementationInstance?.GetType() == implementation)
            && b.ServiceType == implementation))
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
    /// Resolves a type using the specified service scope.
    /// </summary>
    /// <param name="collection">The service collection in use.</param>
    /// <param name="scope">The service lifetime scope to use.</param>
    /// <param name="service">The service type to resolve.</param>
    /// <param name="implementation">The service implementation type.</param>
    internal static IServiceCollection Resolve(
        this IServiceCollection collection,
        ServiceLifetime scope,
        Type service,
        Type implementation)
    {
        // skip when already registered
        // note: this is not just about performance; it also
        // produces proper object instances
        if (collection.Any(b => b.ServiceType == service
            && b.ImplementationFactory?.Target is Forward forward && forward.Implementation == implementation))
        {
            return collection;
        }

        switch (scope)
        {
            case ServiceLifetime.Singleton:
                // Forwards resolution to the implementation's registration, so both resolve to the
                // same instance for singletons.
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

    private sealed record Forward(Type Implementation)
    {
        public object Get(IServiceProvider f) => f.GetRequiredService(Implementation);
    }
}
