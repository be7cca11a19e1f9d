/*
 * Starts the built program as a separate process through RunningProgram, then checks what it
 * prints and the exit code it ends with. A normal run answers an HTTP request after its background
 * task has logged, and is then stopped with SIGTERM sent through kill. With -help or -register the
 * program must end without starting the application, which shows as the absence of its startup
 * summary and its cleanup task's name.
 */
using System.Diagnostics;
using System.Net;

namespace HostingWeb.Tests;

// One class per run, so the program's runs go side by side.

public class ProgramRunTests
{
    [Fact]
    public async Task Program_PrintsTheSummary_AnswersHttp_RunsItsTask_AndExitsWithZeroOnSigterm()
    {
        using var program = RunningProgram.Start();

        // The cleanup task's name in the output shows that the application has reached its
        // background tasks before the signal is sent.
        await program.WaitForAsync("Platform.Logging.Remote.Tasks.RemoteLoggerCleanupTask");
        using var client = new HttpClient();
        var response = await RunningProgram.GetAsync(client, program.Url);
        // kill -TERM asks for a graceful shutdown, which the program must turn into exit code 0.
        await Process.Start("kill", $"-TERM {program.Id}").WaitForExitAsync();

        Assert.Equal(0, await program.ExitCodeAsync());
        // Any answer proves that the server listens, and nothing serves the requested address, so
        // 404 is the expected reply.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("BackEnd v", program.Output);
        Assert.Contains("with name BackEnd", program.Output);
        Assert.Contains("App:ApplicationDirectory: ", program.Output);
    }
}

public class ProgramHelpTests
{
    [Fact]
    public async Task Help_PrintsEachHandlersCommands_AndDoesNotRunTheApplication()
    {
        using var program = RunningProgram.Start("-help");

        Assert.Equal(0, await program.ExitCodeAsync());
        Assert.Contains("Hosting commands:", program.Output);
        Assert.Contains("Windows service registration", program.Output);
        Assert.Contains("Console commands:", program.Output);
        Assert.DoesNotContain("with name BackEnd", program.Output);
        Assert.DoesNotContain("RemoteLoggerCleanupTask", program.Output);
    }
}

public class ProgramServiceTests
{
    [Fact]
    public async Task Register_GoesToTheServiceManager_AndDoesNotRunTheApplication()
    {
        using var program = RunningProgram.Start("-register");

        // A failed registration fails the process, for the scripts that run it.
        Assert.NotEqual(0, await program.ExitCodeAsync());
        Assert.Contains("Failed to register service", program.Output);
        Assert.Contains("No Windows service control manager", program.Output);
        Assert.DoesNotContain("RemoteLoggerCleanupTask", program.Output);
    }
}
