/*
 * Declares sample types marked with registration attributes and checks that the assembly scanners
 * turn them into working service registrations: lifetimes and aliases, open generic service types,
 * options bound from configuration sections, typed HTTP clients, instances built with caller
 * arguments, and modules plus static provider properties. Each test builds a fresh
 * ServiceCollection, runs a scanner over the assembly of one sample type, builds the provider and
 * asserts on what it resolves. Several tests scan this same assembly, so one scan meets several
 * samples at once.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection.Models;
using Xunit;

namespace Platform.DependencyInjection.Tests;

public interface IClock { }
public interface ITicker { }
/// <summary>
/// Registered as a singleton under IClock, with ITicker as an alias; the first test expects the
/// ITicker from a scope to be the same instance as the root's IClock.
/// </summary>
[Singleton(typeof(IClock)), ServiceAlias<ITicker>] public class Clock : IClock, ITicker { }
[Scoped] public class Unit { }
[Transient] public class Job { }
/// <summary>
/// SkipRegistration keeps the scan from registering the class, so GetService returns null for it.
/// </summary>
[Singleton(SkipRegistration = true)] public class Skipped { }

public interface IRepo<T> { }
/// <summary>
/// UserRepo closes IRepo&lt;string&gt;, so the open IRepo&lt;&gt; it names is expected to be
/// narrowed to IRepo&lt;string&gt; for this class.
/// </summary>
[Scoped(typeof(IRepo<>))] public class UserRepo : IRepo<string> { }
public interface IBox<T> { }
/// <summary>
/// Box&lt;T&gt; is itself open, so the open mapping is kept and any closed IBox&lt;T&gt;, such as
/// IBox&lt;int&gt;, resolves to the matching Box&lt;T&gt;.
/// </summary>
[Transient(typeof(IBox<>))] public class Box<T> : IBox<T> { }

/// <summary>
/// Without a leading colon the key is read relative to the section given to the scan: with the
/// "Module" section, Mail:Host binds from Module:Mail:Host, giving "mail.local".
/// </summary>
[OptionsRegistration("Mail")] public class MailOptions { public string? Host { get; set; } }
/// <summary>
/// The leading colon binds from the configuration root, so Name becomes App:Name "root" and not
/// Module:App:Name "nested".
/// </summary>
[OptionsRegistration(":App")] public class AppOptions { public string? Name { get; set; } }

public interface IWeatherClient { HttpClient Http { get; } }
/// <summary>
/// The test registers StubHandlerFactory itself, so the scan can resolve it to supply the client's
/// handler.
/// </summary>
[HttpClientRegistration<IWeatherClient, StubHandlerFactory>]
public class WeatherClient(HttpClient http) : IWeatherClient { public HttpClient Http => http; }
public class StubHandlerFactory : IHttpMessageHandlerFactory
{
    /// <summary>
    /// Every client name gets a new stub handler that answers any request with 200 and the body
    /// "stub", so no network is touched.
    /// </summary>
    public HttpMessageHandler CreateHandler(string name) => new StubHandler();
    class StubHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("stub") });
    }
}

public interface IPlugin { string Name { get; } }
/// <summary>
/// The name comes from the caller and the clock from the container; "A" is appended only when the
/// resolved IClock is a Clock, so "xA" shows both arguments arrived.
/// </summary>
[Resolve<IPlugin>] public class PluginA(string name, IClock clock) : IPlugin { public string Name => name + (clock is Clock ? "A" : ""); }
[Resolve<IPlugin>] public class PluginB(string name) : IPlugin { public string Name => name + "B"; }
/// <summary>
/// Carries no Resolve attribute; the resolver test adds it by hand, which makes three
/// implementations.
/// </summary>
public class PluginC(string name) : IPlugin { public string Name => name + "C"; }

public record ModuleMarker(string? AppName);
public class TestModule : IConfigureServices
{
    /// <summary>
    /// Reads App:Name from the context's configuration at registration time; the module test
    /// expects "root".
    /// </summary>
    public void ConfigureServices(IConfigureServicesContext context, IServiceCollection services)
        => services.AddSingleton(new ModuleMarker(context.Configuration["App:Name"]));
}
public static class ProviderHolder
{
    /// <summary>
    /// Public, so the test reads it directly after SetApplicationServiceProviders has filled it.
    /// </summary>
    [ApplicationServiceProvider] public static IServiceProvider? Application { get; set; }
    /// <summary>
    /// Private, so the test reads it through GetInitialization and expects it still null after the
    /// application provider is set.
    /// </summary>
    [InitializationServiceProvider] static IServiceProvider? Initialization { get; set; }
    public static IServiceProvider? GetInitialization() => Initialization;
}

public class RegistrationTests
{
    /// <summary>
    /// Two keys under Module serve the section-relative options; App:Name at the root serves the
    /// leading-colon options and the module.
    /// </summary>
    static IConfiguration Configuration() => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["App:Name"] = "root",
        ["Module:Mail:Host"] = "mail.local",
        ["Module:App:Name"] = "nested",
    }).Build();

    [Fact]
    public void AddServicesInAssembly_RegistersLifetimesAndForwardsAliases_SkipsWhatItsAttributeSkips()
    {
        using var provider = new ServiceCollection().AddServicesInAssembly(typeof(Clock)).BuildServiceProvider();
        using var scope1 = provider.CreateScope();
        using var scope2 = provider.CreateScope();

        // The root's IClock and a scope's ITicker being one object shows both a singleton lifetime
        // and alias forwarding.
        Assert.Same(provider.GetRequiredService<IClock>(), scope1.ServiceProvider.GetRequiredService<ITicker>());
        Assert.Same(scope1.ServiceProvider.GetRequiredService<Unit>(), scope1.ServiceProvider.GetRequiredService<Unit>());
        // Different scopes get different Unit instances, while the same scope reuses one.
        Assert.NotSame(scope1.ServiceProvider.GetRequiredService<Unit>(), scope2.ServiceProvider.GetRequiredService<Unit>());
        Assert.NotSame(provider.GetRequiredService<Job>(), provider.GetRequiredService<Job>());
        Assert.Null(provider.GetService<Skipped>());
    }

    [Fact]
    public void AddServicesInAssembly_NarrowsOpenServiceTypeOnClosedClassAndKeepsItOnOpenClass()
    {
        using var provider = new ServiceCollection().AddServicesInAssembly(typeof(Clock)).BuildServiceProvider();
        using var scope = provider.CreateScope();

        Assert.IsType<UserRepo>(scope.ServiceProvider.GetRequiredService<IRepo<string>>());
        Assert.IsType<Box<int>>(provider.GetRequiredService<IBox<int>>());
    }

    [Fact]
    public void ConfigureOptionsInAssembly_BindsSectionRelativeAndLeadingColonFromRoot()
    {
        using var provider = new ServiceCollection()
            .ConfigureOptionsInAssembly(Configuration().GetSection("Module"), typeof(MailOptions))
            .BuildServiceProvider();

        Assert.Equal("mail.local", provider.GetRequiredService<IOptions<MailOptions>>().Value.Host);
        Assert.Equal("root", provider.GetRequiredService<IOptions<AppOptions>>().Value.Name);
    }

    [Fact]
    public async Task AddHttpClientsInAssembly_RegistersTypedClientAsServiceWithFactoryHandler()
    {
        using var provider = new ServiceCollection()
            .AddSingleton<StubHandlerFactory>()
            .AddHttpClientsInAssembly(typeof(WeatherClient))
            .BuildServiceProvider();

        var client = provider.GetRequiredService<IWeatherClient>();

        Assert.IsType<WeatherClient>(client);
        Assert.Equal("stub", await client.Http.GetStringAsync("http://localhost/"));
    }

    [Fact]
    public void CreateInstances_BuildsEveryResolvedImplementationWithParameters()
    {
        // Adds PluginC outside the attributes, so the expected set holds three names.
        Services.ServiceResolver.Add<IPlugin, PluginC>();
        // The first scan covers the assembly that declares IServiceResolver; the Clock scan
        // supplies the IClock that PluginA's constructor needs.
        using var provider = new ServiceCollection()
            .AddServicesInAssembly(typeof(IServiceResolver))
            .AddServicesInAssembly(typeof(Clock))
            .ResolveServicesInAssembly(typeof(PluginA))
            .BuildServiceProvider();

        // Sorted so the assertion does not depend on the order the resolver yields
        // implementations.
        var names = provider.CreateInstances<IPlugin>("x").Select(p => p.Name).Order();

        Assert.Equal(["xA", "xB", "xC"], names);
    }

    [Fact]
    public void AddAssembly_RunsContextRegistrations_ModulesAndServiceProviders()
    {
        // The context carries the assembly, the configuration the module reads and an empty
        // starting collection; the two UseRegistration steps are what AddAssembly runs.
        var context = new ServiceCollectionRegistrationContext(typeof(TestModule).Assembly, Configuration(), []);
        context.UseRegistration(ModuleRegistration.AddModulesInAssembly);
        context.UseRegistration(ServiceProviderRegistration.SetServiceProvidersInAssembly);

        using var provider = new ServiceCollection().AddAssembly(context, typeof(TestModule)).BuildServiceProvider();
        // Must run after BuildServiceProvider; it fills the properties marked as application
        // service providers with this provider.
        provider.SetApplicationServiceProviders();

        Assert.Equal("root", provider.GetRequiredService<ModuleMarker>().AppName);
        Assert.Same(provider, ProviderHolder.Application);
        Assert.Null(ProviderHolder.GetInitialization());
    }
}
