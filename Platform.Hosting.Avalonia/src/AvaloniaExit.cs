/*
 * Links the Avalonia controlled lifetime to the generic host lifetime so that ending either one
 * ends the other. When Avalonia raises Exit, its exit code is stored and the host is asked to
 * stop. Exit and Fail only ask Avalonia to shut down, with code 0 or the given code, and leave
 * stopping the host to that Exit handler. Restart works the other way: it raises a static flag and
 * stops the host without shutting Avalonia down.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace Platform.Hosting;

using Microsoft.Extensions.Hosting;
using System.Threading;

public class AvaloniaExit : IHostExit
{

    private readonly IHostApplicationLifetime HostApplicationLifetime;
    private readonly IControlledApplicationLifetime ControlledApplicationLifetime;

    /// <summary>
    /// This is static, so it can still be read after the host and this instance are gone. Only
    /// Restart sets it, and nothing in this class clears it.
    /// </summary>
    public static bool RestartRequested;

    public AvaloniaExit(IHostApplicationLifetime hostApplicationLifetime, Avalonia.Controls.ApplicationLifetimes.IControlledApplicationLifetime controlledApplicationLifetime)
    {
        HostApplicationLifetime = hostApplicationLifetime;
        ControlledApplicationLifetime = controlledApplicationLifetime;
        ControlledApplicationLifetime.Exit += (sender, args) =>
        {
            // The code is stored before StopApplication, so anything that reacts to the host
            // stopping already sees the final ExitCode.
            ExitCode = args.ApplicationExitCode;
            HostApplicationLifetime.StopApplication(); 
        };

    }

    public void Exit()
    {
        this.ControlledApplicationLifetime.Shutdown(0);
    }

    public void Fail(int code, Exception error)
    {
         this.ControlledApplicationLifetime.Shutdown(code);         
    }

    public void Restart()
    {
        RestartRequested = true;
        // Only the host is stopped here. Whoever reads RestartRequested decides what happens next.
        this.HostApplicationLifetime.StopApplication();
    }

    /// <summary>
    /// The code the Avalonia application exited with.
    /// </summary>
    public int ExitCode { get; private set; }

    public CancellationToken ApplicationStopping => HostApplicationLifetime.ApplicationStopping;
    public CancellationToken ApplicationStopped => HostApplicationLifetime.ApplicationStopped;

    public Task WaitForShutdownAsync(IHost host, CancellationToken token = default)
    {
        return host.WaitForShutdownAsync(token);
    }
}
