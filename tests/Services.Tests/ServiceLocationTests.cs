/*
 * Checks the container helpers: the Lazy and optional wrappers, the transient factory, the service
 * locator kept per async flow, the static locator with its pending callbacks, the async subject
 * and the duration guard. The static locator test sets Provider back to null when it is done. The
 * duration test logs into an in-memory list.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform;
using Platform.Obsolete;
using Platform.Services;

namespace Services.Tests;

#pragma warning disable CS0618 // the async subject set is marked obsolete in favour of AsyncEventHandler
public class ServiceLocationTests
{
    public class Widget(string name, IClockService clock)
    {
        public string Name => name;
        public IClockService Clock => clock;
    }

    public interface INotRegistered { }

    [Fact]
    public void LazyOptionalAndTransientFactory_ResolveFromTheContainer()
    {
        using var provider = ServicesProvider.Create();
        var clock = provider.GetRequiredService<IClockService>();
        var lazy = provider.GetRequiredService<Lazy<IClockService>>();
        var factory = provider.GetRequiredService<ITransientFactory>();

        // Resolving Lazy does not create the clock yet, and its Value is the same instance the
        // container gives out directly.
        Assert.False(lazy.IsValueCreated);
        Assert.Same(clock, lazy.Value);
        Assert.Same(clock, provider.GetRequiredService<IOptionalService<IClockService>>().Value);
        // An unregistered type gives an optional whose Value is null, not a resolution error.
        Assert.Null(provider.GetRequiredService<IOptionalService<INotRegistered>>().Value);

        // The factory fills the name from the passed argument and the clock from the container.
        var first = factory.Create<Widget>("a");
        var second = (Widget)factory.Create(typeof(Widget), "b");
        Assert.Equal(("a", "b"), (first.Name, second.Name));
        Assert.Same(clock, first.Clock);
    }

    [Fact]
    public async Task CallStackServiceLocator_KeepsProviderAndScopePerAsyncFlow()
    {
        using var provider = ServicesProvider.Create();
        IServiceScope? inner = null;

        await Task.Run(() =>
        {
            // Values set inside Task.Run belong to that async flow, so after the await the outer
            // flow sees null for both.
            CallStackServiceLocator.ServiceProvider = provider;
            inner = CallStackServiceLocator.CreateScope();
            Assert.Same(inner, CallStackServiceLocator.ServiceScope);
        });

        Assert.NotNull(inner);
        Assert.Null(CallStackServiceLocator.ServiceProvider);
        Assert.Null(CallStackServiceLocator.ServiceScope);
        // The scope created in the inner flow still has to be disposed here.
        inner!.Dispose();
    }

    [Fact]
    public void ServiceLocator_RunsRegistrationsOnceTheProviderIsSet()
    {
        using var provider = ServicesProvider.Create();
        var runs = new List<IServiceProvider?>();

        ServiceLocator.Provider = null;
        // While Provider is null, the callback waits. Setting Provider runs it, and a callback
        // registered afterwards runs at once. Both record the provider.
        ServiceLocator.RegisterOnInitialized(() => runs.Add(ServiceLocator.Provider));
        Assert.Empty(runs);

        ServiceLocator.Provider = provider;
        ServiceLocator.RegisterOnInitialized(() => runs.Add(ServiceLocator.Provider));

        Assert.Equal(new IServiceProvider?[] { provider, provider }, runs);
        // This resets the static provider so that other tests do not see it.
        ServiceLocator.Provider = null;
    }

    [Fact]
    public async Task AsyncSubject_PublishesToSubscribersUntilTheyLeave()
    {
        using var provider = ServicesProvider.Create();
        var observable = provider.GetRequiredService<IAsyncObservable<int>>();
        var observer = provider.GetRequiredService<IAsyncObserver<int>>();
        var seen = new List<string>();
        using var cancel = new CancellationTokenSource();

        // The first subscriber waits 20 ms before recording. Serial publishing must still give a1
        // before b1.
        var first = observable.Subscribe(async (n, _) => { await Task.Delay(20); lock (seen) seen.Add($"a{n}"); });
        observable.Subscribe((n, _) => { lock (seen) seen.Add($"b{n}"); return Task.CompletedTask; }, cancel.Token);

        await observer.PublishSerialAsync(1, default);
        first.Dispose();
        // After first is disposed, only b receives 2. Cancelling b's token then leaves 3 with no
        // subscriber at all.
        await observer.PublishParallelAsync(2, default);
        cancel.Cancel();
        await observer.PublishSerialAsync(3, default);

        Assert.Equal(new[] { "a1", "b1", "b2" }, seen);
    }

    [Fact]
    public void DurationGuard_WarnsOnlyWhenTheLimitIsExceeded()
    {
        var logger = new ListLogger();

        // The first guard finishes well within a minute and logs nothing. The second sleeps 30 ms
        // against a 1 ms limit and logs one warning that names the calling method.
        using (new DurationGuard(TimeSpan.FromMinutes(1), logger)) { }
        using (new DurationGuard(TimeSpan.FromMilliseconds(1), logger)) { Thread.Sleep(30); }

        var entry = Assert.Single(logger.Entries);
        Assert.Equal(LogLevel.Warning, entry.Level);
        Assert.Contains(nameof(DurationGuard_WarnsOnlyWhenTheLimitIsExceeded) + ":", entry.Message);
        Assert.Contains("took a long time", entry.Message);
    }

    /// <summary>
    /// Records the level and formatted message of every entry. BeginScope returns null, so scopes
    /// are not kept.
    /// </summary>
    private sealed class ListLogger : ILogger
    {
        public readonly List<(LogLevel Level, string Message)> Entries = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Entries.Add((logLevel, formatter(state, exception)));
    }
}
