/*
 * Runs ModuleRunner over a test host with command-line verbs and captures what it writes to the
 * console. Run swaps Console.Out for a StringWriter and restores it in finally even when Run
 * throws, because the console is shared by the whole process. The tests check the help text, and
 * that a failing service verb returns -1 and prints its error unless -silent is given. In a child
 * process under a pseudo terminal, they also check that the example host started with -autoexit
 * runs its task and ends with 0.
 */
using System.Diagnostics;
using Platform.Modules.Implementation;

namespace Modules.Tests;

public class RunnerTests
{
    private static (int ExitCode, string Output) Run(params string[] args)
    {
        var host = Hosts.Create(new TestModule(new Steps()), args: args);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // The help output begins with ServiceDescription, which the help test checks.
            return (new ModuleRunner(host) { ServiceDescription = "Runner test" }.Run(), output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void Run_Help_PrintsTheVerbs_AndReturnsZero()
    {
        var (exitCode, output) = Run("-help");

        Assert.Equal(0, exitCode);
        Assert.StartsWith("Runner test", output);
        // Each verb is looked for with two leading spaces and one trailing space, the layout of a
        // help line.
        Assert.All(new[] { "-register", "-unregister", "-start", "-stop", "-elevate", "-silent", "-autoexit", "-service", "-debug" }, verb => Assert.Contains("  " + verb + " ", output));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Run_AServiceVerbThatFails_ReturnsMinusOne_AndPrintsTheErrorUnlessSilent(bool silent)
    {
        // This machine has no Windows service control manager: registering fails.
        var (exitCode, output) = silent ? Run("-register", "-silent") : Run("-register");

        Assert.Equal(-1, exitCode);
        Assert.Equal(!silent, output.Contains("ERROR: No Windows service control manager"));
    }

    [Fact]
    public async Task Example_WithAutoExit_StartsTheHost_RunsItsTask_AndEndsWithZeroWhenTheTaskHasFinished()
    {
        // The interactive run reads keys, so the example runs in a pseudo terminal (script).
        var example = Path.Combine(AppContext.BaseDirectory, "ModuleHost.Example.dll");
        // script -q -e -c runs the command in a pseudo terminal, returns the command's exit code
        // and sends its typescript to /dev/null.
        var start = new ProcessStartInfo("script", ["-qec", $"dotnet \"{example}\" -autoexit", "/dev/null"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // Closing standard input leaves the child nothing further to read from the test.
        process.StandardInput.Close();

        // Reading to the end before waiting for exit keeps the child from blocking on a full
        // output pipe; both waits are bounded by Steps.Wait.
        var output = await process.StandardOutput.ReadToEndAsync().WaitAsync(Steps.Wait);
        await process.WaitForExitAsync().WaitAsync(Steps.Wait);

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Hello from the example module's task", output);
        Assert.Contains("STOPPED INTERACTIVE ModuleHostExample", output);
    }
}
