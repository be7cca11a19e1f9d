/*
 * Tests the dependency-injection runtime directly, without the generator. Type maps, registered by
 * scanning an assembly or by TypeMapper.Add, drive a JSON resolver that writes "$type"
 * discriminators. Further tests cover initialise tasks run by Order in one scope, configuration
 * paths relative to a section or to the root, and the disposal order of a generated scope. The
 * top-level types are fixtures; TypeMapper's tables are static, so a new mapper sees registrations
 * made earlier.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Platform.DependencyInjection.Tests;

[TypeMap] public abstract class Shape { }
/// <summary>
/// Circle is unmarked, so its discriminator is its class name "Circle", as the JSON test asserts.
/// </summary>
public class Circle : Shape { public double Radius { get; set; } }
[TypeMap("sq")] public class Square : Shape { public double Side { get; set; } }
public interface IAnimal { }
[TypeMap("animal", typeof(IAnimal))] public class Animal : IAnimal { }
/// <summary>
/// Dog is unmarked under a named base, so its name falls back to "Dog".
/// </summary>
public class Dog : Animal { }
public abstract class Message { }
public class Ping : Message { public int Id { get; set; } }

/// <summary>
/// The singleton log records each step's Order together with the scoped probe it received.
/// </summary>
public class RunLog { public List<(int Order, ScopeProbe Probe)> Runs { get; } = []; }
public class ScopeProbe { }
public abstract class Step(RunLog log, ScopeProbe probe) : IInitializeTask
{
    public abstract int Order { get; }
    public Task RunAsync(CancellationToken cancellationToken)
    {
        log.Runs.Add((Order, probe));
        return Task.CompletedTask;
    }
}
/// <summary>
/// Second is registered before First, so the run order in the test can only come from Order and not
/// from registration order.
/// </summary>
public class SecondStep(RunLog log, ScopeProbe probe) : Step(log, probe) { public override int Order => 2; }
public class FirstStep(RunLog log, ScopeProbe probe) : Step(log, probe) { public override int Order => 1; }

public class Tracked : IDisposable
{
    /// <summary>
    /// The list is static and shared across tests, so the disposal test clears it before use.
    /// </summary>
    public static List<string> Disposed { get; } = [];
    public string Name { get; set; } = "scoped";
    public void Dispose() => Disposed.Add(Name);
}

public class RuntimeTests
{
    [Fact]
    public void TypeMaps_RoundTripThroughJsonWithTypeDiscriminator()
    {
        // The collection is discarded. The call is kept for its effect on TypeMapper's static
        // tables.
        new ServiceCollection().AddTypeMapsInAssembly(typeof(Shape));
        // Ping and Message carry no attributes, so they are added by hand under "ping".
        TypeMapper.Add<Ping, Message>("ping");
        var mapper = new ServiceCollection().AddTypeMapper().BuildServiceProvider().GetRequiredService<ITypeMapper>();
        var options = new JsonSerializerOptions { TypeInfoResolver = new TypeMapperJsonTypeInfoResolver(mapper) };

        var json = JsonSerializer.Serialize<Shape[]>([new Circle { Radius = 1 }, new Square { Side = 2 }], options);
        var shapes = JsonSerializer.Deserialize<Shape[]>(json, options)!;
        // Ping round-trips through its base type Message, so deserialising relies on the "ping"
        // discriminator.
        var ping = JsonSerializer.Deserialize<Message>(JsonSerializer.Serialize<Message>(new Ping { Id = 7 }, options), options);

        Assert.Contains("\"$type\":\"Circle\"", json);
        Assert.Contains("\"$type\":\"sq\"", json);
        Assert.Equal(1, Assert.IsType<Circle>(shapes[0]).Radius);
        Assert.Equal(2, Assert.IsType<Square>(shapes[1]).Side);
        Assert.Equal(7, Assert.IsType<Ping>(ping).Id);
        Assert.Equal(typeof(Square), mapper["sq"]);
    }

    [Fact]
    public void TypeMaps_UnmarkedSubclassOfNamedBase_RegistersUnderItsOwnName()
    {
        new ServiceCollection().AddTypeMapsInAssembly(typeof(Animal));
        var mapper = new TypeMapper();

        Assert.Equal(typeof(Animal), mapper["animal"]);
        Assert.Equal("Dog", mapper[typeof(Dog)]);
    }

    [Fact]
    public async Task RunInitializersAsync_RunsByOrderInOneScope()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<RunLog>().AddScoped<ScopeProbe>()
            .AddScoped<IInitializeTask, SecondStep>().AddScoped<IInitializeTask, FirstStep>();
        using var host = builder.Build();

        await host.RunInitializersAsync(CancellationToken.None);

        var runs = host.Services.GetRequiredService<RunLog>().Runs;
        Assert.Equal([1, 2], runs.Select(r => r.Order));
        // Both steps hold the same scoped probe, which shows that all the tasks ran in a single
        // scope.
        Assert.Same(runs[0].Probe, runs[1].Probe);
    }

    [Fact]
    public void GetPath_WalksFromSectionOrFromRootWithLeadingColon()
    {
        var root = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["App:Name"] = "root",
            ["Module:App:Name"] = "nested",
        }).Build();
        var module = root.GetSection("Module");

        Assert.Same(root, module.GetConfigurationRoot());
        // Without a leading colon the path is taken below the "Module" section.
        Assert.Equal("nested", module.GetPath("App:Name").Get<string>());
        // A leading colon starts the path at the configuration root, skipping "Module".
        Assert.Equal("root", module.GetPath(":App:Name").Get<string>());
        Assert.Equal("root", root.GetPath(":App")["Name"]);
        // An empty path returns the section itself, not a copy.
        Assert.Same(module, module.GetPath(""));
    }

    [Fact]
    public void GenerateScope_DisposesAddedObjectsThenScopedServices()
    {
        using var provider = new ServiceCollection().AddScoped<Tracked>().BuildServiceProvider();
        Tracked.Disposed.Clear();

        using (var scope = provider.GenerateScope())
        {
            scope.ServiceProvider.GetRequiredService<Tracked>();
            scope.AddDisposable(new Tracked { Name = "added" });
        }

        // The added object is disposed before the scoped service the scope created.
        Assert.Equal(["added", "scoped"], Tracked.Disposed);
    }
}
