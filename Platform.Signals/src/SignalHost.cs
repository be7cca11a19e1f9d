using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Events;

namespace Platform.Signals;

[GenerateService<ISignalService>]
public static partial class SignalHost
{
    [GeneratedCode("Platform.DependencyInjection.SourceGenerators.Generators.ObservableGenerator", "5.3.412.0")]
    private static ISignalService? _SignalService;

    public static void Raise<TEventArgs>(object? sender, TEventArgs args) => SignalService.Raise(sender, args);
    public static TEventArgs Wait<TEventArgs>() => SignalService.Wait<TEventArgs>();
    public static TEventArgs Wait<TEventArgs>(TimeSpan timeout) => SignalService.Wait<TEventArgs>(timeout);
    public static IDisposable Subscribe<TEventArgs>(EventHandler<TEventArgs> callback) => SignalService.Subscribe<TEventArgs>(callback);
    public static IDisposable SubscribeWeak<TEventArgs>(EventHandler<TEventArgs> callback) => SignalService.SubscribeWeak<TEventArgs>(callback);
    public static void AddHandler<TEventArgs>(EventHandler<TEventArgs> callback) => SignalService.AddHandler<TEventArgs>(callback);
    public static void RemoveHandler<TEventArgs>(EventHandler<TEventArgs> callback) => SignalService.RemoveHandler<TEventArgs>(callback);
    public static void AddWeakHandler<TEventArgs>(EventHandler<TEventArgs> callback) => SignalService.AddWeakHandler<TEventArgs>(callback);
    public static void RemoveWeakHandler<TEventArgs>(EventHandler<TEventArgs> callback) => SignalService.RemoveWeakHandler<TEventArgs>(callback);

    public static Task RaiseAsync<TEventArgs>(object sender, TEventArgs e, CancellationToken cancellationToken) => SignalService.RaiseAsync(sender, e, cancellationToken);
    public static Task<TEventArgs> Wait<TEventArgs>(CancellationToken cancellationToken) => SignalService.WaitAsync<TEventArgs>(cancellationToken);
    public static Task<TEventArgs> Wait<TEventArgs>(TimeSpan timeout, CancellationToken cancellationToken) => SignalService.WaitAsync<TEventArgs>(timeout, cancellationToken);
    public static IDisposable SubscribeAsync<TEventArgs>(AsyncEventHandler<TEventArgs> callback) => SignalService.SubscribeAsync(callback);
    public static void AddHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback) => SignalService.AddHandler(callback);
    public static void RemoveHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback) => SignalService.RemoveHandler(callback);

    public static IAsyncEnumerable<TEventArgs> ToAsyncEnumerable<TEventArgs>(CancellationToken cancellationToken) => SignalService.ToAsyncEnumerable<TEventArgs>(cancellationToken);

    [GeneratedCode("Platform.DependencyInjection.SourceGenerators.Generators.ObservableGenerator", "5.3.412.0")]
    private static ISignalService SignalService => _SignalService ??= ServiceProvider.GetRequiredService<ISignalService>();

    [GeneratedCode("Platform.DependencyInjection.SourceGenerators.Generators.ObservableGenerator", "5.3.412.0")]
    private static IServiceProvider ServiceProvider => ServiceHost.ServiceProvider;
}
