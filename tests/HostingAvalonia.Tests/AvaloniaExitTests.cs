/*
 * Checks that AvaloniaExit, built over the host's ApplicationLifetime and a desktop application
 * lifetime, hands its exit code to the application's Exit event, keeps the same code as ExitCode
 * and cancels the host's stopping token, both for a plain exit and for a failure.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Hosting.Internal;
using Platform.Hosting;

namespace HostingAvalonia.Tests;

public class AvaloniaExitTests
{
    /// <summary>
    /// A plain Exit reports 0. Fail with 3 must report 3 in every place.
    /// </summary>
    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 3)]
    public void Exit_and_Fail_shut_the_application_down_with_their_code_and_its_exit_stops_the_host(bool fail, int code)
    {
        var hostLifetime = new ApplicationLifetime(Microsoft.Extensions.Logging.Abstractions.NullLogger<ApplicationLifetime>.Instance);
        var application = new ClassicDesktopStyleApplicationLifetime();
        int? shutDownWith = null;
        // The handler is attached before AvaloniaExit is built so it sees the shutdown.
        // shutDownWith stays null if no Exit event fires, and the first assertion then fails.
        application.Exit += (_, e) => shutDownWith = e.ApplicationExitCode;
        var exit = new AvaloniaExit(hostLifetime, application);

        if (fail)
        {
            exit.Fail(code, new Exception("failed"));
        }
        else
        {
            exit.Exit();
        }

        Assert.Equal(code, shutDownWith);
        Assert.Equal(code, exit.ExitCode);
        Assert.True(exit.ApplicationStopping.IsCancellationRequested);
    }
}
