/*
 * Hands out typed signals by resolving ISignal<TEventArgs> or IAsyncSignal<TEventArgs> from the
 * container, so their lifetime follows the registrations. GetRequiredService throws when none is
 * registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.Signals.Services;

[Singleton(typeof(ISignalFactory))]
internal class SignalFactory : ISignalFactory
{
    private readonly IServiceProvider ServiceProvider;

    public SignalFactory(IServiceProvider serviceProvider) => ServiceProvider = serviceProvider;

    public ISignal<TEventArgs> CreateSignal<TEventArgs>() => ServiceProvider.GetRequiredService<ISignal<TEventArgs>>();
    public IAsyncSignal<TEventArgs> CreateAsyncSignal<TEventArgs>() => ServiceProvider.GetRequiredService<IAsyncSignal<TEventArgs>>();
}
