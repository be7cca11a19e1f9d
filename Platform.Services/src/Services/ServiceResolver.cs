using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using System.Collections;

namespace Platform.Services;

/// <summary>
/// Provides an implementation of the <see cref="IServiceResolver"/> class that resolves service
/// instances from service types.
/// </summary>
[Singleton(typeof(IServiceResolver))]
public class ServiceResolver : IServiceResolver
{
    /// <summary>
    /// Static registry shared by every resolver instance and filled through AddService before
    /// resolution.
    /// </summary>
    private static readonly Dictionary<Type, List<Type>> Services
        = new Dictionary<Type, List<Type>>();
    /// <summary>
    /// The underlying <see cref="IServiceProvider"/> implementation.
    /// </summary>
    private readonly IServiceProvider ServiceProvider;

    public static void AddService(Type serviceType, Type implementationType)
    {
        // Writers lock the registry; readers in ResolveImplementationTypes do not.
        lock (Services)
        {
            if (!Services.TryGetValue(serviceType, out var list))
            {
                Services[serviceType] = list = new List<Type>();
            }

            // Duplicates are not filtered, so registering the same pair twice creates two
            // instances per call.
            list.Add(implementationType);
        }
    }

    public static void AddService<TService, TImplementation>()
    {
        AddService(
            typeof(TService),
            typeof(TImplementation));
    }

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="serviceProvider">An <see cref="IServiceProvider"/> implementation.</param>
    public ServiceResolver(
        IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolves all implementation types for the specified service.
    /// </summary>
    public IEnumerable<Type> ResolveImplementationTypes(Type serviceType)
    {
        if (!Services.TryGetValue(serviceType, out var types))
        {
            return Enumerable.Empty<Type>();
        }

        // The live list is returned, so later AddService calls show up while a caller is
        // enumerating it.
        IEnumerable<Type> result = types;
        return result;
    }

    /// <summary>
    /// Creates instances of the specified service.
    /// </summary>
    /// <param name="parameters">Optional parameters to pass to the constructor.</param>
    public IEnumerable<TService> CreateInstances<TService>(
        params object[] parameters)
    {
        // Lazy iterator: instances are created only as the result is enumerated, and again on each
        // enumeration.
        foreach (var type in ResolveImplementationTypes(typeof(TService)))
        {
            // Parameters fill constructor arguments by type; the rest come from the service
            // provider.
            yield return (TService)ActivatorUtilities.CreateInstance(
                ServiceProvider,
                type,
                parameters);
        }
    }

    /// <summary>
    /// Creates instances of the specified service.
    /// </summary>
    /// <param name="serviceType">The service type to create.</param>
    /// <param name="parameters">Optional parameters to pass to the constructor.</param>
    public IEnumerable CreateInstances(
        Type serviceType,
        params object[] parameters)
    {
        foreach (var type in ResolveImplementationTypes(serviceType))
        {
            yield return ActivatorUtilities.CreateInstance(
                ServiceProvider,
                type,
                parameters);
        }
    }
}
