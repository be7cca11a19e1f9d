using Microsoft.Extensions.DependencyInjection;

namespace Platform.DependencyInjection;

public static class IServiceProviderExtensions
{
    /// <summary>
    /// Requires an IServiceResolver in the container; GetRequiredService throws if none is
    /// registered.
    /// </summary>
    public static IEnumerable<TService> CreateInstances<TService>(this IServiceProvider serviceProvider, params object[] parameters)
    {
        return serviceProvider.GetRequiredService<IServiceResolver>().CreateInstances<TService>(parameters);
    }

    /// <summary>
    /// A new scope that also disposes what is added to it; generated Scope/ServiceScope properties use it.
    /// </summary>
    public static IScope GenerateScope(this IServiceProvider serviceProvider)
    {
        return new Scope(serviceProvider.CreateScope());
    }

    public static System.Collections.IEnumerable CreateInstances(this IServiceProvider serviceProvider, Type type, params object[] parameters)
    {
        return serviceProvider.GetRequiredService<IServiceResolver>().CreateInstances(type, parameters);
    }
}
