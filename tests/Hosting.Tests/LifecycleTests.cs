/*
 * Tests the whole run of a platform host: start handler, initializers, background job, log
 * flushing and exit handler, and the exit code that each way of leaving produces. Every part
 * appends to one Steps list registered as a singleton. Build puts these parts together, and a test
 * chooses the start result, what the job does with IHostExit, any extra services and the settings.
 * Dispose resets the process-wide exit code and restart flag, which a run can change and later
 * tests read.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform;
using Platform.Hosting;
using Platform.Logging;

namespace Hosting.Tests;

public class LifecycleTests : IDisposable
{
    private readonly Steps Steps = new();

    public void Dispose()
    {
        // Puts back process-wide state that a run can change, so the next test starts from exit
        // code 0 and no restart request.
        Environment.ExitCode = 0;
        HostExit.RestartRequested = false;
    }

    private class StartHandler(Steps steps, ApplicationStartResult result) : IApplicationStartHandler
    {
        public Task<ApplicationStartResult> RunAsync(IHost host, CancellationToken cancellationToken)
        {
            steps.Add("start");
            return Task.FromResult(result);
        }
    }

    private class ExitHandler(Steps steps) : IApplicationExitHandler
    {
        public Task<int> RunAsync(IHost host, CancellationToken cancellationToken)
        {
            steps.Add("exit");
            return Task.FromResult(0);
        }
    }

    private class Flush(Steps steps) : ILoggerFlush
    {
        public Task FlushAsync(CancellationToken cancellationToken = default)
        {
            steps.Add("flush");
            return Task.CompletedTask;
        }
    }

    private class Load(Steps steps) : InitializeTask
    {
        /// <summary>
        /// Load has order 2, but Index (order 1) depends on this name, so Load runs first.
        /// </summary>
        protected override string? Name => "Load";
        protected override int Order => 2;
        protected override Task RunAsync(CancellationToken cancellationToken)
        {
            steps.Add("load");
            return Task.CompletedTask;
        }
    }

    /// <summary>Runs first by Order but waits for Load.</summary>
    private class Index(Steps steps) : InitializeTask
    {
        protected override int Order => 1;
        protected override string[]? Dependencies => ["Load"];
        protected override Task RunAsync(CancellationToken cancellationToken)
        {
            steps.Add("index");
            return Task.CompletedTask;
        }
    }

    private class Orphan(Steps steps) : InitializeTask
    {
        /// <summary>
        /// Names a dependency that no registered task has, which the test expects to stop the
        /// startup.
        /// </summary>
        protected override string[]? Dependencies => ["Nobody"];
        protected override Task RunAsync(CancellationToken cancellationToken)
        {
            steps.Add("orphan");
            return Task.CompletedTask;
        }
    }

    private class Job(Steps steps, Action<IHostExit> action) : BackgroundTask
    {
        protected override Task OnRunAsync(CancellationToken cancellationToken)
        {
            steps.Add("job");
            // Resolves IHostExit through the process-wide service provider and hands it to the
            // test's action, which decides how the host leaves.
            action(ServiceHost.ServiceProvider.GetRequiredService<IHostExit>());
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// When settings are given they replace ExitWhenDone, so a test can keep only the setting that
    /// exits on failure.
    /// </summary>
    private IHost Build(ApplicationStartResult startResult, Action<IHostExit> job, Action<IServiceCollection>? services = null, Dictionary<string, string?>? settings = null)
        => Hosts.Create(settings ?? Hosts.ExitWhenDone(), s =>
        {
            s.AddSingleton(Steps);
            s.AddSingleton<ILoggerFlush, Flush>();
            s.AddSingleton<IApplicationStartHandler>(new StartHandler(Steps, startResult));
            s.AddScoped<IInitializeTask, Index>();
            s.AddScoped<IInitializeTask, Load>();
            s.AddSingleton<IBackgroundTask>(new Job(Steps, job));
            s.AddSingleton<IApplicationExitHandler, ExitHandler>();
            services?.Invoke(s);
        }).BuildPlatform();

    [Fact]
    public async Task RunPlatformAsync_StartsInitializesRunsAndExits_InOrder()
    {
        // The job does nothing, so it finishes at once and the host stops because its background
        // tasks are done.
        var host = Build(ApplicationStartResult.SkipNone, _ => { });

        var exitCode = await host.RunPlatformAsync().WaitAsync(Hosts.Wait);

        Assert.Equal(0, exitCode);
        // The background task's end stops the host (App:ExitWhenBackgroundTasksComplete); the log
        // is flushed there and again before the exit handlers.
        Assert.Equal(["start", "load", "index", "job", "flush", "flush", "exit"], Steps);
    }

    [Theory]
    [InlineData("exit", 0, false)]
    [InlineData("fail", 3, false)]
    [InlineData("restart", 0, true)]
    [InlineData("throw", -2, false)]
    public async Task RunPlatformAsync_ReturnsTheExitCodeTheHostExitSet(string action, int expected, bool restart)
    {
        // Only the failure setting is given, so the host leaves through the job's action: Exit
        // gives 0, Fail gives its code 3, Restart gives 0 and sets the restart flag, and a job
        // that throws is expected to end with -2.
        var host = Build(ApplicationStartResult.SkipNone, exit =>
        {
            if (action == "exit") exit.Exit();
            if (action == "fail") exit.Fail(3, new Exception("failed"));
            if (action == "restart") exit.Restart();
            if (action == "throw") throw new InvalidOperationException("broken");
        }, settings: new() { ["App:ExitWhenBackgroundTaskFailed"] = "true" });

        var exitCode = await host.RunPlatformAsync().WaitAsync(Hosts.Wait);

        Assert.Equal(expected, exitCode);
        Assert.Equal(restart, HostExit.RestartRequested);
        // Whichever way the host leaves, the exit handler still runs last.
        Assert.Equal("exit", Steps.Last());
    }

    [Fact]
    public async Task RunPlatformAsync_SkipsTheApplication_WhenAStartHandlerSaysSo()
    {
        // With SkipAppliction the initializers and the job are expected not to run; only the start
        // handler, one flush and the exit handler are recorded.
        var host = Build(ApplicationStartResult.SkipAppliction, _ => { });

        var exitCode = await host.RunPlatformAsync().WaitAsync(Hosts.Wait);

        Assert.Equal(0, exitCode);
        Assert.Equal(["start", "flush", "exit"], Steps);
    }

    [Fact]
    public async Task RunPlatformAsync_FailsWithMinusTwo_WhenAnInitializerDependencyIsMissing()
    {
        // Adds Orphan to the usual initializers; its missing dependency is expected to end the run
        // with -2 before the orphan or the job runs.
        var host = Build(ApplicationStartResult.SkipNone, _ => { }, s => s.AddScoped<IInitializeTask, Orphan>());

        var exitCode = await host.RunPlatformAsync().WaitAsync(Hosts.Wait);

        Assert.Equal(-2, exitCode);
        Assert.DoesNotContain("job", Steps);
        Assert.DoesNotContain("orphan", Steps);
    }
}
