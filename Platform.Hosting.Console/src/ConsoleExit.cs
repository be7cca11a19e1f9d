/*
 * Lets the application ask to stop, to fail or to restart, and records the outcome where the exit
 * handler later reads it. Each request writes to the ServiceBase when the host lifetime is one,
 * and otherwise to the process exit code or to static state, then calls StopApplication. The
 * static Error and RestartRequested fields are not tied to this instance, so they can still be
 * read once the host has stopped. ConsoleApplicationExitHandler prints Error.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Hosting;
using System.ServiceProcess;

namespace Platform.Hosting
{
    /// <summary>
    /// Manages the computer relevant shutdown and restart actions.
    /// </summary>
    public class ConsoleExit : IHostExit
    {
        private readonly IHostApplicationLifetime HostApplicationLifetime;
        private readonly IHostLifetime HostLifetime;

        /// <summary>
        /// Set by Restart only when not running as a service; nothing here clears it.
        /// </summary>
        internal static bool RestartRequested;

        internal static Exception Error;

        public ConsoleExit(IHostApplicationLifetime hostApplicationLifetime, IHostLifetime hostLifetime)
        {
            HostLifetime = hostLifetime;
            HostApplicationLifetime = hostApplicationLifetime;
        }

        public void Exit()
        {
            // For HostService
            var serviceBase = HostLifetime as ServiceBase;
            if (serviceBase != null) serviceBase.ExitCode = 0;
            else Environment.ExitCode = 0;
            HostApplicationLifetime.StopApplication();
        }

        public void Fail(int code, Exception error)
        {
            // For HostService
            var serviceBase = HostLifetime as ServiceBase;
            if (serviceBase != null) serviceBase.ExitCode = code;
            else Environment.ExitCode = code;
            // Stored in both hosting modes, but ConsoleApplicationExitHandler prints it only
            // outside a service.
            Error = error;
            HostApplicationLifetime.StopApplication();
        }

        public void Restart()
        {
            // For HostService
            var serviceBase = HostLifetime as ServiceBase;
            // Under a service a restart is signalled by exit code 1066 instead of the static flag.
            if (serviceBase != null) serviceBase.ExitCode = 1066;
            else RestartRequested = true;
            HostApplicationLifetime.StopApplication();
        }

        public CancellationToken ApplicationStopping
        {
            get
            {
                return HostApplicationLifetime.ApplicationStopping;
            }
        }

        public CancellationToken ApplicationStopped
        {
            get
            {
                return HostApplicationLifetime.ApplicationStopped;
            }
        }

        public Task WaitForShutdownAsync(IHost host, CancellationToken token = default)
        {
            return host.WaitForShutdownAsync(token);
        }

        /// <summary>
        /// The code that Exit, Fail and Restart set: the service's under a Windows service, else the process's.
        /// </summary>
        public int ExitCode => HostLifetime is ServiceBase serviceBase ? serviceBase.ExitCode : Environment.ExitCode;
    }
}
