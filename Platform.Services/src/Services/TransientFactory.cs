using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.Services;

/// <summary>
/// Provides a platform-implementation of the <see cref="ITransientFactory"/> interface that
/// creates transient services supplied by a dependency injection platform.
/// </summary>
[Singleton(typeof(ITransientFactory))]
internal class TransientFactory : ITransientFactory
{
    private readonly IServiceProvider ServiceProvider;

    public TransientFactory(
        IServiceProvider provider)
    {
        ServiceProvider = provider;
    }

    /// <summary>
    /// Constructor arguments are matched from args by type, and any remaining ones are resolved
    /// from the provider; a new instance is created on every call.
    /// </summary>
    public TItem? Create<TItem>(params object[] args)
        => ActivatorUtilities.CreateInstance<TItem>(
            ServiceProvider,
            args);

    public object? Create(Type type, params object[] args)
        => ActivatorUtilities.CreateInstance(
            ServiceProvider,
            type,
            args);
}
