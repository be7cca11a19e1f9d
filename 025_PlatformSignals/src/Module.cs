using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Signals.Services;

namespace Platform.Signals;

/// <summary>
/// Signals Service Module
/// </summary>
[GenerateRegistrations(Interface: false)]
public static partial class Module
{
    [GeneratedCode("Platform.DependencyInjection.SourceGenerators.Generators.ObservableGenerator", "5.3.412.0")]
    [ExcludeFromCodeCoverage]
    public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration? configuration = default)
    {
        services.AddSingleton(typeof(IAsyncSignal<>), typeof(AsyncSignal<>));
        services.AddSingleton(typeof(ISignal<>), typeof(Signal<>));
        services.AddSingleton<ISignalFactory, SignalFactory>();
        services.AddSingleton<ISignalService, SignalService>();

        return services;
    }
}
