/*
 * Runs a host built by Hosts.Create with command-line verbs placed in its builder Properties,
 * while capturing Console.Out and working from a throwaway directory for each run. The private Job
 * adds "job" to a shared Steps list when the host runs its background tasks, so an empty list
 * shows that the host never ran. Service verbs must fail on a machine without a Windows service
 * control manager, print that failure and leave Environment.ExitCode at -1. The -help verb prints
 * the verbs and then lets the host run.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.Hosting;

namespace Hosting.Tests;

public class HostRunnerTests
{
    /// <summary>
    /// Its only work is to add one step and complete at once, which gives the ExitWhenDone settings
    /// a finished background task to end the host on.
    /// </summary>
    private class Job(Steps steps) : BackgroundTask
    {
        protected override Task OnRunAsync(CancellationToken cancellationToken)
        {
            steps.Add("job");
            return Task.CompletedTask;
        }
    }

    private static async Task<string> RunAsync(Steps steps, params string[] arguments)
    {
        // ExitWhenDone asks the host to end once its background tasks complete or fail, so the run
        // below can finish within Hosts.Wait.
        var builder = Hosts.Create(Hosts.ExitWhenDone(), s => s.AddSingleton<IBackgroundTask>(new Job(steps)));
        // The verbs travel in the builder's Properties under HostBuilderKeys.Arguments, not as a
        // parameter of RunAsync.
        builder.Properties[HostBuilderKeys.Arguments] = arguments;
        var output = new StringWriter();
        // The console writer and the working directory are process-wide, so both are saved here
        // and put back in the finally block for the tests that follow.
        var console = Console.Out;
        var directory = Environment.CurrentDirectory;
        Console.SetOut(output);
        // HostRunner's simple log goes to a folder under the current directory on this machine.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // WaitAsync bounds the run by Hosts.Wait, ten seconds, so a host that never ends fails
            // with a TimeoutException instead of hanging the test run.
            await builder.RunAsync(CancellationToken.None).WaitAsync(Hosts.Wait);
        }
        finally
        {
            Console.SetOut(console);
            Directory.Delete(Environment.CurrentDirectory, true);
            Environment.CurrentDirectory = directory;
        }
        // This holds everything written to Console.Out during the run, including the runner's
        // failure messages and help text.
        return output.ToString();
    }

    [Theory]
    [InlineData("-register", "Failed to register service")]
    [InlineData("-unregister", "Failed to unregister service")]
    [InlineData("-start", "Failed to start service")]
    [InlineData("-stop", "Failed to stop service")]
    public async Task ServiceVerbs_GoToTheServiceManager_AndDoNotRunTheHost(string verb, string message)
    {
        var steps = new Steps();
        // It is reset first because ExitCode is process-wide and an earlier test may have left it
        // set.
        Environment.ExitCode = 0;

        var output = await RunAsync(steps, verb);

        Assert.Contains(message, output);
        Assert.Contains("No Windows service control manager", output);
        Assert.Empty(steps);
        // A failed service command fails the process, for the scripts that run it.
        Assert.Equal(-1, Environment.ExitCode);
        // It is reset again so that the test process itself does not end with -1.
        Environment.ExitCode = 0;
    }

    [Fact]
    public async Task Help_PrintsTheVerbs_ThenRunsTheHost()
    {
        var steps = new Steps();

        var output = await RunAsync(steps, "-help");

        Assert.Contains("-register", output);
        Assert.Contains("-position x;y;w;h", output);
        // -help does not stop the run: the host still starts, and Job records its one step.
        Assert.Equal(["job"], steps);
    }
}
