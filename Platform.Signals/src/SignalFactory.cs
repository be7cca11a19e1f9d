/*
 * Resolves synchronous and asynchronous signals for a given argument type from the service
 * provider. GetRequiredService throws when no matching service is registered, so a missing
 * registration fails at creation time.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Events;

namespace Platform.Signals;

/// <summary>
/// Signal Factory
/// </summary>
[Singleton(new[] { typeof(ISignalFactory) })]
internal class SignalFactory : ISignalFactory
{
    /// <summary>
    /// Service Provider
    /// </summary>
    private readonly IServiceProvider ServiceProvider;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="serviceProvider">service provider</param>
    public SignalFactory(IServiceProvider serviceProvider)
    {
        // The provider is held and queried on every Create call. No signal is cached here.
        ServiceProvider = serviceProvider;
    }

    /// <inheritdoc/>
    public ISignal<TEventArgs> CreateSignal<TEventArgs>() => ServiceProvider.GetRequiredService<ISignal<TEventArgs>>();

    /// <inheritdoc/>
    public IAsyncSignal<TEventArgs> CreateAsyncSignal<TEventArgs>() => ServiceProvider.GetRequiredService<IAsyncSignal<TEventArgs>>();
}
