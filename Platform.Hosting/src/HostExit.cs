/*
 * Ends the host on request with an exit code: Exit sets 0, Fail sets a given code, and Restart
 * marks a restart; each then asks the application lifetime to stop. Under a Windows service
 * lifetime the code goes to the service, otherwise to the process. The Async variants only wait
 * first. A restart outside a service is signalled through the static RestartRequested flag, which
 * HostRunner.RunAsync checks after the host returns before starting the program again.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    public class HostExit : IHostExit
    {
        /// <summary>
        /// Process-wide and never reset here; only Restart sets it, and only when not running as a
        /// service.
        /// </summary>
        public static bool RestartRequested;

        private readonly IHostApplicationLifetime HostApplicationLifetime;
        private readonly IHostLifetime HostLifetime;

        public HostExit(IHostApplicationLifetime hostApplicationLifetime, IHostLifetime hostLifetime)
        {
            this.HostLifetime = hostLifetime;
            this.HostApplicationLifetime = hostApplicationLifetime;
        }

        public async Task ExitAsync(TimeSpan delay, CancellationToken cancellationToken = default)
        {
            // The cancellation token is passed on, so cancelling it during the delay skips
            // stopping.
            await Task.Delay(delay, cancellationToken);
            Exit();
        }
        /// <summary>
        /// Same as ExitAsync: cancelling during the delay throws and leaves both the exit code and
        /// the host untouched.
        /// </summary>
        public async Task FailAsync(int code, TimeSpan delay, CancellationToken cancellationToken = default)
        {
            await Task.Delay(delay, cancellationToken);
            Fail(code);
        }

        public async Task RestartAsync(TimeSpan delay, CancellationToken cancellationToken = default)
        {
            await Task.Delay(delay, cancellationToken);
            Restart();
        }

        public void Exit()
        {
            if (HostLifetime is ServiceBase service)
            {
                service.ExitCode = 0;
            }
            else
            {
                Environment.ExitCode = 0;
            }
            HostApplicationLifetime.StopApplication();
        }

        public void Fail(int code, Exception? error = null)
        {
            if (HostLifetime is ServiceBase service)
            {
                service.ExitCode = code;
            }
            else
            {
                Environment.ExitCode = code;
            }
            HostApplicationLifetime.StopApplication();
        }
        public void Restart()
        {
            if (HostLifetime is ServiceBase service)
            {
                // Under a service a restart is expressed only as this exit code. The flag stays
                // false, so HostRunner does not relaunch.
                service.ExitCode = 1066;
            }
            else
            {
                RestartRequested = true;
            }
            HostApplicationLifetime.StopApplication();
        }

        public CancellationToken ApplicationStopping => HostApplicationLifetime.ApplicationStopping;

        public CancellationToken ApplicationStopped => HostApplicationLifetime.ApplicationStopped;

        public Task WaitForShutdownAsync(IHost host, CancellationToken token = default) => host.WaitForShutdownAsync(token);

        /// <summary>
        /// The code that Exit and Fail set: the service's under a Windows service, else the process's.
        /// </summary>
        public int ExitCode => HostLifetime is ServiceBase service ? service.ExitCode : Environment.ExitCode;
    }
}
