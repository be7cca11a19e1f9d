/*
 * Builds the delay module on a fresh container and checks the sequences returned by its factory's
 * algorithms. It covers default values, configured and explicit settings, minimum and maximum
 * clamps, restarting through Start, and the random slots of exponential backoff. A stub random
 * service is registered where the slot choice must be predictable.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Delays;
using Platform.Delays.Options;
using Platform.Delays.Services;
using Platform.Services;

namespace Delays.Tests;

public class DelayTests
{
    /// <summary>
    /// Returns the top of every range it is given and records each (min, max) pair. This makes the
    /// backoff's chosen bound visible and its delay the largest possible.
    /// </summary>
    private sealed class TopRandom : IRandomService
    {
        public readonly List<(int Min, int Max)> Calls = new();
        public int Next() => 0;
        public int Next(int max) => max;
        public int Next(int min, int max) { Calls.Add((min, max)); return max; }
        public double NextDouble() => 0;
    }

    private static ServiceProvider Build(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        var configuration = new ConfigurationBuilder().Build();
        Platform.Services.Module.ConfigureServices(services, configuration);
        Platform.Delays.Module.ConfigureServices(services, configuration);
        // Registrations added here come after both modules, so a singleton added here is the one
        // GetRequiredService returns, and Configure calls added here apply after the modules' own.
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    private static double[] Take(IDelayAlgorithm algorithm, int count)
        => Enumerable.Range(0, count).Select(_ => algorithm.GetDelay().TotalMilliseconds).ToArray();

    [Fact]
    public void Factory_DefaultSequencesAndRestart()
    {
        using var provider = Build();
        var factory = provider.GetRequiredService<IDelayFactory>();
        var lineair = factory.CreateLineairDelayAlgorithm();
        var exponential = factory.CreateExponentialDelayAlgorithm();

        Assert.Equal(new[] { 10000.0, 10000.0 }, Take(factory.CreateFixedDelayAlgorithm(), 2));
        // By default the linear algorithm steps 200 ms at a time and the exponential one doubles
        // from 200 ms. Start sends both back to their first delay.
        Assert.Equal(new[] { 200.0, 400.0, 600.0 }, Take(lineair, 3));
        Assert.Equal(new[] { 200.0, 400.0, 800.0 }, Take(exponential, 3));
        lineair.Start();
        exponential.Start();
        Assert.Equal(200, lineair.GetDelay().TotalMilliseconds);
        Assert.Equal(200, exponential.GetDelay().TotalMilliseconds);
        // Default backoff delays are 200 ms times a power of two from 2^0 to 2^7, that is from 200
        // up to 25600 ms.
        Assert.All(Take(factory.CreateExponentialBackoffDelayAlgorithm(), 20), d => Assert.Contains(d, Enumerable.Range(0, 8).Select(k => 200.0 * (1 << k))));
        Assert.Equal(200, provider.GetRequiredService<LineairDelayAlgorithm>().GetDelay().TotalMilliseconds);
    }

    [Fact]
    public void Factory_UsesGivenSettingsElseConfiguredOptions()
    {
        var factory = Build(s => s.Configure<FixedDelaySettings>(o => o.Delay = "2s").Configure<LineairDelaySettings>(o => o.StartDelay = "1m")).GetRequiredService<IDelayFactory>();

        Assert.Equal(2, factory.CreateFixedDelayAlgorithm().GetDelay().TotalSeconds);
        // A configured StartDelay of 1 minute gives 60000 and then 120000 ms. An explicit settings
        // object overrides the configured 2 s, and a bare "150" reads as milliseconds.
        Assert.Equal(new[] { 60000.0, 120000.0 }, Take(factory.CreateLineairDelayAlgorithm(), 2));
        Assert.Equal(150, factory.CreateFixedDelayAlgorithm(new FixedDelaySettings { Delay = "150" }).GetDelay().TotalMilliseconds);
    }

    [Fact]
    public void Clamps_BoundTheReturnedDelays()
    {
        var factory = Build().GetRequiredService<IDelayFactory>();
        var exponential = factory.CreateExponentialDelayAlgorithm(new ExponentialDelaySettings { MaximumDelay = "1s" });

        // The linear sequence 200, 400, 600, 800, 1000 is clamped to 500..700. The exponential
        // values of 1600 ms and beyond are cut to the 1 s maximum.
        Assert.Equal(new[] { 500.0, 500.0, 600.0, 700.0, 700.0 }, Take(factory.CreateLineairDelayAlgorithm(new LineairDelaySettings { MinimumDelay = "500", MaximumDelay = "700" }), 5));
        Assert.Equal(new[] { 200.0, 400.0, 800.0, 1000.0, 1000.0 }, Take(exponential, 5));
        exponential.Start();
        Assert.Equal(200, exponential.GetDelay().TotalMilliseconds);
        // With a zero start and a 1 s minimum, the sequence doubles from the clamped 1000 ms
        // rather than staying at zero.
        Assert.Equal(new[] { 1000.0, 2000.0, 4000.0 }, Take(factory.CreateExponentialDelayAlgorithm(new ExponentialDelaySettings { StartDelay = "0", MinimumDelay = "1s" }), 3));
    }

    [Fact]
    public void Exponential_WithMaximum_KeepsReturningTheMaximumWithoutOverflow()
    {
        var exponential = Build().GetRequiredService<IDelayFactory>().CreateExponentialDelayAlgorithm(new ExponentialDelaySettings { MaximumDelay = "1s" });

        // The hundredth doubling of 200 ms would be far beyond what a TimeSpan holds, yet the
        // delay stays at the 1 s maximum.
        Assert.Equal(1000, Take(exponential, 100).Last());
    }

    [Fact]
    public void Backoff_SlotGrowsWithinSlotBoundsAndDelayWithinDelayBounds()
    {
        var random = new TopRandom();
        var factory = Build(s => s.AddSingleton<IRandomService>(random)).GetRequiredService<IDelayFactory>();
        var backoff = factory.CreateExponentialBackoffDelayAlgorithm(new ExponentialBackoffDelaySettings { SlotDuration = "100", MinimumSlot = 2, MaximumSlot = 4, MinimumDelay = "500", MaximumDelay = "1s" });

        var delays = Take(backoff, 5);
        backoff.Start();
        backoff.GetDelay();

        // With the stub returning the bound, each delay is 100 ms times 2 to that bound. The
        // values 200 and 400 rise to the 500 minimum, and 800 fits under the 1 s maximum.
        Assert.Equal(new[] { 500.0, 500.0, 800.0, 800.0, 800.0 }, delays);
        // The bound climbs 1, 2, 3 and stays at 3 with MaximumSlot 4; after Start it is 1 again.
        Assert.Equal(new[] { 1, 2, 3, 3, 3, 1 }, random.Calls.Select(c => c.Max));
        Assert.All(random.Calls, c => Assert.Equal(0, c.Min));
        Assert.All(Take(Build().GetRequiredService<IDelayFactory>().CreateExponentialBackoffDelayAlgorithm(new ExponentialBackoffDelaySettings { MinimumDelay = "300", MaximumDelay = "1s" }), 20), d => Assert.InRange(d, 300, 1000));
    }
}
