/*
 * Drives ModuleHost through Hosts.Create, which sets up a host for a machine without SQL Server or
 * Windows and initializes it around one TestModule. TestModule records its start and stop into a
 * shared Steps list and lets a test add services during initialization. The host's state changes
 * go into the same list, so each test compares one ordered trace of states, module calls,
 * initializers and tasks. The tests cover what initialization registers, logging, start order,
 * restart, stop and exit, task completion and failure, a failing initializer and the
 * single-instance mutex.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using IInitializeTask = Platform.Modules.Abstract.IInitializeTask;

namespace Modules.Tests;

/// <summary>
/// The test sets Test:Greeting:Text and reads hello back through IOptions; Test is TestModule's
/// Name.
/// </summary>
[OptionsRegistration("Greeting")]
public class GreetingOptions
{
    public string? Text { get; set; }
}

/// <summary>Found by ModuleBase's scan of this assembly in every test host; marked not to start.</summary>
[Singleton, ModuleTaskStart(true)]
public class NotStartedTask : ModuleTask
{
    /// <summary>
    /// Static and updated with Interlocked because every test host in the process finds this task,
    /// so the count spans all hosts.
    /// </summary>
    public static int Starts;

    protected override Task OnStartAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Starts);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Initialize runs the base first, so its registrations are in place before the test's own services
/// are added. Start and stop only record a step.
/// </summary>
internal class TestModule(Steps steps, Action<IServiceCollection>? services = null) : ModuleBase
{
    public override string Name => "Test";

    public override void Initialize(IModuleHost host, IServiceCollection servicesBuilder)
    {
        base.Initialize(host, servicesBuilder);
        services?.Invoke(servicesBuilder);
    }

    public override Task StartAsync()
    {
        steps.Add("module start");
        return Task.CompletedTask;
    }

    public override Task StopAsync()
    {
        steps.Add("module stop");
        return Task.CompletedTask;
    }
}

internal static class Hosts
{
    /// <summary>
    /// Every host from Create shares this folder, and the logging test searches it for its files.
    /// </summary>
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "modules-tests");

    /// <summary>A host on this machine: no configuration table (no SQL Server here), logs under the temp folder, file and console loggers off.</summary>
    public static ModuleHost Create(IModule module, string name = "ModulesTests", string[]? args = null, params (string Key, string Value)[] settings)
    {
        var host = new ModuleHost(name, args ?? []);
        host.DefaultSettings["Database:ConfigurationTable"] = "";
        host.DefaultSettings["Logging:Path"] = host.DefaultSettings["Logging:File:Path"] = LogPath;
        host.DefaultSettings["Logging:File:IsEnabled"] = "false";
        host.DefaultSettings["Logging:Console:IsEnabled"] = "false";
        // Caller settings go in last and override the defaults above, which is how the logging
        // test switches the file logger on.
        foreach (var (key, value) in settings) host.DefaultSettings[key] = value;
        host.AddModule(module);
        // Initialize runs here, so the returned host already has its Provider.
        host.Initialize();
        return host;
    }
}

public class HostTests
{
    private class Initializer(Steps steps, int order) : IInitializeTask
    {
        public int Order => order;

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            // The lower order takes longer, so a later group that did not wait for it would pass it.
            await Task.Delay(order == 1 ? 50 : 0, cancellationToken);
            steps.Add($"init {order}");
        }
    }

    /// <summary>
    /// Throws directly from RunAsync instead of returning a faulted task.
    /// </summary>
    private class Failing : IInitializeTask
    {
        public int Order => 0;
        public Task RunAsync(CancellationToken cancellationToken) => throw new InvalidOperationException("initializer fails");
    }

    /// <summary>Runs until the host cancels it, then ends without a fault.</summary>
    private class Running(Steps steps) : ModuleTask
    {
        protected override Task OnStartAsync(CancellationToken cancellationToken)
        {
            steps.Add("task");
            return Task.CompletedTask;
        }

        protected override Task OnCleanupAsync()
        {
            steps.Add("task end");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Ends by itself after 20 ms, faulting with the given exception when one is passed.
    /// </summary>
    private class Finishing(Exception? failure = null) : IModuleTask
    {
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(20, cancellationToken);
            if (failure != null) throw failure;
        }
    }

    /// <summary>
    /// The state subscription is made after Create has initialized the host, and the recorded
    /// traces begin at Starting.
    /// </summary>
    private static (ModuleHost Host, Steps Steps) Create(Action<IServiceCollection, Steps> services, params (string, string)[] settings)
    {
        var steps = new Steps();
        var host = Hosts.Create(new TestModule(steps, s => services(s, steps)), settings: settings);
        host.StateObservable.Subscribe(state => steps.Add(state.ToString()));
        return (host, steps);
    }

    [Fact]
    public void Initialize_RegistersTheHost_TheModule_AndTheServicesAndOptionsOfItsAssembly()
    {
        var steps = new Steps();
        var module = new TestModule(steps);
        var host = Hosts.Create(module, settings: ("Test:Greeting:Text", "hello"));

        Assert.Same(host, host.Provider.GetService<IModuleHost>());
        Assert.Same(module, host.Provider.GetService<IModule>());
        // No test adds NotStartedTask, so finding it shows the assembly scan registered it.
        Assert.Contains(host.Provider.GetServices<IModuleTask>(), t => t is NotStartedTask);
        Assert.Equal("hello", host.Provider.GetRequiredService<IOptions<GreetingOptions>>().Value.Text);
    }

    [Fact]
    public async Task Initialize_LogsThroughThePlatformProvidersItsSettingsSwitchOn()
    {
        var file = Guid.NewGuid().ToString("N");
        // A unique file name keeps this test's log apart from others in the shared log folder.
        var host = Hosts.Create(new TestModule(new Steps()), "LoggedHost", null, ("Logging:File:IsEnabled", "true"), ("Logging:File:Filename", file));

        await host.StartAsync();
        await host.StopAsync();
        // Flushes the logger so the lines are written before the files are read.
        await host.Provider.GetRequiredService<ILogger<HostTests>>().FlushAsync();

        // The trailing * accepts whatever the file logger appends after the given name.
        var logs = Directory.GetFiles(Hosts.LogPath, file + "*.log");
        var log = string.Concat(logs.Select(File.ReadAllText));
        Assert.Contains("STARTING SERVICE LoggedHost", log);
        Assert.Contains("STOPPED SERVICE LoggedHost", log);
        foreach (var path in logs) File.Delete(path);
    }

    [Fact]
    public async Task StartAsync_StartsTheModules_ThenTheInitializersByOrder_ThenTheTasksNotMarkedNoStart()
    {
        var (host, steps) = Create((s, steps) =>
        {
            // Order 2 is added before order 1, so the trace shows that the host sorts by Order,
            // not by registration.
            s.AddSingleton<IInitializeTask>(new Initializer(steps, 2));
            s.AddSingleton<IInitializeTask>(new Initializer(steps, 1));
            s.AddSingleton<IModuleTask>(new Running(steps));
        });

        await host.StartAsync();

        // Modules start first, then initializers by ascending Order, with the slower order 1 done
        // before order 2. Tasks start next, before Started; NotStartedTask never runs.
        Assert.Equal(["Starting", "module start", "init 1", "init 2", "task", "Started"], steps.ToArray());
        Assert.Equal(0, NotStartedTask.Starts);
        await host.StopAsync();
    }

    [Fact]
    public async Task RestartAsync_StopsAndStartsAgain_AndStopAsync_EndsTheTasksBeforeStoppingTheModules()
    {
        var (host, steps) = Create((s, steps) => s.AddSingleton<IModuleTask>(new Running(steps)));

        await host.StartAsync();
        await host.RestartAsync();
        await host.StopAsync();

        string[] start = ["Starting", "module start", "task", "Started"];
        string[] stop = ["Stopping", "task end", "module stop", "Stopped"];
        // Restart is a full stop and start: the trace is start, stop, start and stop sequences in
        // turn, with the task ending before the module stops each time.
        Assert.Equal([.. start, .. stop, .. start, .. stop], steps.ToArray());
    }

    [Fact]
    public async Task Exit_EndsTheTasksWithoutStoppingTheModules_AndWaitAsyncSeesThem()
    {
        var (host, steps) = Create((s, steps) => s.AddSingleton<IModuleTask>(new Running(steps)));
        await host.StartAsync();

        // WaitAsync returns false when the time runs out while tasks are still running.
        Assert.False(await host.WaitAsync(TimeSpan.FromMilliseconds(50)));
        host.Exit();
        Assert.True(await host.WaitAsync(Steps.Wait));

        // Exit ended the task, but no Stopping state, module stop or Stopped state follows.
        Assert.Equal(["Starting", "module start", "task", "Started", "task end"], steps.ToArray());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WaitAsync_EndsWhenTheTasksFinishOnTheirOwn_AndThrowsTheFailureOfOne(bool fails)
    {
        var (host, _) = Create((s, _) =>
        {
            s.AddSingleton<IModuleTask>(new Finishing());
            // Only the second task fails when fails is true; one failing task is enough for
            // WaitAsync to throw its exception.
            s.AddSingleton<IModuleTask>(new Finishing(fails ? new InvalidOperationException("task fails") : null));
        });
        await host.StartAsync();

        if (fails) await Assert.ThrowsAsync<InvalidOperationException>(() => host.WaitAsync(Steps.Wait));
        else Assert.True(await host.WaitAsync(Steps.Wait));
    }

    [Fact]
    public async Task StartAsync_AFailingInitializer_StopsTheHostAndThrows_WithoutStartingTheTasks()
    {
        var (host, steps) = Create((s, steps) =>
        {
            s.AddSingleton<IInitializeTask>(new Failing());
            s.AddSingleton<IModuleTask>(new Running(steps));
        });

        await Assert.ThrowsAsync<InvalidOperationException>(() => host.StartAsync());

        // The failing initializer leads to a module stop, and the task never records a step,
        // neither its start nor its end.
        Assert.Equal(["Starting", "module start", "Stopping", "module stop", "Stopped"], steps.ToArray());
    }

    [Fact]
    public async Task SingleInstance_SetTrue_TakesTheGlobalMutexBeforeTheModulesStart_AndItsFailureStopsTheHost()
    {
        var steps = new Steps();
        var name = "ModulesTests-" + Guid.NewGuid().ToString("N");
        var host = Hosts.Create(new TestModule(steps), name, null, ("SingleInstance", "true"));
        host.StateObservable.Subscribe(state => steps.Add(state.ToString()));

        // This machine has no Windows: the Everyone ACL of the Global\ mutex is Windows-only.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => host.StartAsync());

        // No Starting is recorded and the module never starts, yet the host still passes through
        // Stopping, a module stop and Stopped.
        Assert.Equal(["Stopping", "module stop", "Stopped"], steps.ToArray());
    }
}
