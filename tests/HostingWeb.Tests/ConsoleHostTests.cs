/*
 * Runs console hosts made by Hosts.Console inside the test process, with Console.Out captured into
 * Output and Console.In set to an empty reader. Each test instance sets these up, and Dispose puts
 * back the console, the working directory and Environment.ExitCode. The tests check several
 * things: the code RunPlatformAsync returns when the task exits or fails, the single-instance
 * check against a global named mutex that is either held or merely created elsewhere, a service
 * verb routed through ConsoleRunner, and the design-time configuration of both the console and web
 * builders. The "Host" collection runs them one at a time, because they all touch that
 * process-wide state.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.Hosting;
using Platform.Logging;

namespace HostingWeb.Tests;

[Collection("Host")]
public class ConsoleHostTests : IDisposable
{
    /// <summary>
    /// These initializers run before the constructor body redirects the console, so they capture
    /// the real writer, reader and directory for Dispose to restore.
    /// </summary>
    private readonly TextWriter Out = System.Console.Out;
    private readonly TextReader In = System.Console.In;
    private readonly string Directory = Environment.CurrentDirectory;
    private readonly StringWriter Output = new();

    public ConsoleHostTests()
    {
        System.Console.SetOut(Output);
        // The exit handler waits for ENTER after a failure.
        System.Console.SetIn(new StringReader(""));
    }

    public void Dispose()
    {
        System.Console.SetOut(Out);
        System.Console.SetIn(In);
        Environment.CurrentDirectory = Directory;
        // It is reset because the runner test leaves it at -1, and the test process would
        // otherwise report that.
        Environment.ExitCode = 0;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(5)]
    public async Task ConsoleHost_PrintsTheSummary_RunsItsTask_AndExitsWithTheCodeTheTaskGave(int code)
    {
        var ran = new List<string>();
        // The task either exits normally or calls Fail with the theory's code, so RunPlatformAsync
        // must return that same code, 0 or 5.
        var host = Hosts.Console(new(), exit =>
            {
                if (code == 0)
                    exit.Exit();
                else
                    exit.Fail(code, new Exception("task failed"));
                return Task.CompletedTask;
            }, ran)
            .ConfigureServices(s => Platform.Hosting.Console.Module.ConfigureServices(s))
            .BuildPlatform();

        // The signals' loggers are there in every host.
        Assert.NotNull(host.Services.GetService<IBulkLogger<ConsoleHostTests>>());
        // The run's result is the exit code itself, and WaitAsync caps the wait at Hosts.Wait,
        // twenty seconds.
        Assert.Equal(code, await host.RunPlatformAsync().WaitAsync(Hosts.Wait));
        Assert.Equal(["job"], ran);
        // The summary names the application after the assembly given to CreateBuilder, which here
        // is this test assembly.
        Assert.Contains("with name HostingWeb.Tests", Output.ToString());
        if (code != 0)
            Assert.Contains("task failed", Output.ToString());
    }

    [Fact]
    public async Task SingleInstance_WhenAnotherCopyHoldsTheMutex_TheStartFailsAndTheTaskDoesNotRun()
    {
        // A fresh name for each run keeps this mutex from meeting one left by another test or an
        // earlier run.
        var name = "HostingWeb.Tests." + Guid.NewGuid().ToString("N");
        var ran = new List<string>();
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The mutex is held on its own thread because a mutex belongs to the thread that took it,
        // and only that thread may release it. The held event signals once the mutex is owned, and
        // the release event lets it go.
        var holder = new Thread(() =>
        {
            // The Global\ prefix puts the name in the machine-wide namespace, under the same
            // ApplicationName the host is given below.
            using var mutex = new Mutex(true, $@"Global\{name}");
            held.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        holder.Start();
        held.Wait();
        try
        {
            var host = Hosts.Console(new() { ["App:SingleInstance"] = "true", ["App:ApplicationName"] = name }, exit =>
            {
                exit.Exit();
                return Task.CompletedTask;
            }, ran).BuildPlatform();

            // -2 is the code returned when another copy holds the instance mutex, and the task
            // never starts.
            Assert.Equal(-2, await host.RunPlatformAsync().WaitAsync(Hosts.Wait));
            Assert.Empty(ran);
        }
        finally
        {
            // Releasing in finally lets the holder thread end even when an assertion fails, and
            // Join waits for it before the test ends.
            release.Set();
            holder.Join();
        }
    }

    [Fact]
    public async Task SingleInstance_WhenTheMutexIsFree_TheHostStartsAndRunsItsTask()
    {
        var name = "HostingWeb.Tests." + Guid.NewGuid().ToString("N");
        var ran = new List<string>();
        // Another copy made the mutex and does not hold it (made here, the Everyone ACL that only
        // Windows has is not set).
        using var free = new Mutex(false, $@"Global\{name}");
        var host = Hosts.Console(new() { ["App:SingleInstance"] = "true", ["App:ApplicationName"] = name }, exit =>
        {
            exit.Exit();
            return Task.CompletedTask;
        }, ran).BuildPlatform();

        // An existing but unowned mutex does not count as another running copy, so the host runs
        // Job and returns 0.
        Assert.Equal(0, await host.RunPlatformAsync().WaitAsync(Hosts.Wait));
        Assert.Equal(["job"], ran);
    }

    [Fact]
    public async Task ConsoleRunner_ServiceVerb_GoesToTheServiceManager_AndDoesNotRunTheHost()
    {
        var ran = new List<string>();
        var builder = Hosts.Console(new(), _ => Task.CompletedTask, ran);
        // The verb is set in Properties as a command line would set it, and -register then fails
        // without a Windows service control manager.
        builder.Properties[HostBuilderKeys.Arguments] = new[] { "-register" };
        // The runner's simple log goes to a folder under the current directory on this machine.
        Environment.CurrentDirectory = System.IO.Directory.CreateTempSubdirectory().FullName;

        // ConsoleRunner handles the verb without running the host, so Job records nothing. The
        // failure shows as Environment.ExitCode -1 rather than as a returned value.
        await ConsoleRunner.RunAsync(builder, CancellationToken.None).WaitAsync(Hosts.Wait);

        Assert.Contains("Failed to register service", Output.ToString());
        Assert.Contains("No Windows service control manager", Output.ToString());
        Assert.Empty(ran);
        Assert.Equal(-1, Environment.ExitCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DesignTimeConfiguration_LaysTheSettingsFileOverTheHostDefaults(bool web)
    {
        var directory = System.IO.Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "appsettings.default.json"), """{ "App": { "ProductName": "Design" } }""");
        // The design-time configuration is expected to find appsettings.default.json in the
        // current directory, so the current directory is pointed at the temp folder, and Dispose
        // restores the old one.
        Environment.CurrentDirectory = directory;

        var configuration = web
            ? PlatformWebApplication.CreateDesignTimeConfiguration(typeof(ConsoleHostTests).Assembly)
            : PlatformConsoleApplication.CreateDesignTimeConfiguration(typeof(ConsoleHostTests).Assembly);

        // ProductName comes from the file while ApplicationName still comes from the assembly
        // passed in, which shows that the file is laid over the defaults rather than replacing
        // them.
        Assert.Equal("Design", configuration["App:ProductName"]);
        Assert.Equal("HostingWeb.Tests", configuration["App:ApplicationName"]);
    }
}
