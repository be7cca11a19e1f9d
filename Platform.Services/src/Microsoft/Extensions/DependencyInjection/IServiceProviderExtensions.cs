using System.Collections;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Provides extension methods for <see cref="IServiceProvider"/> instances.
/// </summary>
public static class IServiceProviderExtensions
{
    /// <summary>
    /// Creates instances of the specified service.
    /// </summary>
    /// <typeparam name="TService">The service type to create.</typeparam>
    /// <param name="serviceProvider">An <see cref="IServiceProvider"/> implementation.</param>
    /// <param name="parameters">Optional parameters to pass to the constructor.</param>
    public static IEnumerable<TService> CreateInstances<TService>(
        this IServiceProvider serviceProvider,
        params object[] parameters)
    {
        // Needs an IServiceResolver registered in the provider; GetRequiredService throws
        // otherwise.
        return serviceProvider
            .GetRequiredService<Platform.Services.IServiceResolver>()
            .CreateInstances<TService>(parameters);
    }

    /// <summary>
    /// Creates instances of the specified service.
    /// </summary>
    /// <param name="serviceProvider">An <see cref="IServiceProvider"/> implementation.</param>
    /// <param name="parameters">Optional parameters to pass to the constructor.</param>
    public static IEnumerable CreateInstances(
        this IServiceProvider serviceProvider,
        Type type,
        params object[] parameters)
    {
        return serviceProvider
            .GetRequiredService<Platform.Services.IServiceResolver>()
            .CreateInstances(
                type,
                parameters);
    }
}
