using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting
{
    public interface IHostExit
    {
        /// <summary>
        /// Request the host application to gracefully exit
        /// </summary>
        void Exit();
        /// <summary>
        /// Request the host application to gracefully exit after a delay
        /// </summary>
        async Task ExitAsync(TimeSpan delay, CancellationToken cancellationToken = default)
        {
            // The token is passed to the delay, so cancelling stops the pending exit.
            await Task.Delay(delay, cancellationToken);
            Exit();
        }
        
        /// <summary>
        /// Request the host application to exit with an error code
        /// </summary>
        void Fail(int code, Exception? error = null);
        /// <summary>
        /// Request the host application to exit with an error code after a delay
        /// </summary>
        async Task FailAsync(int code, Exception? error, TimeSpan delay, CancellationToken cancellationToken = default)
        {
            // As with ExitAsync, cancelling during the delay stops the pending failure.
            await Task.Delay(delay, cancellationToken);
            Fail(code, error);
        }

        /// <summary>
        /// Request the host application to gracefully exit and start a new host
        /// </summary>
        void Restart();
        /// <summary>
        /// Request the host application to gracefully exit and start a new host after a delay
        /// </summary>
        async Task RestartAsync(TimeSpan delay, CancellationToken cancellationToken = default)
        {
            // Cancelling during the delay stops the pending restart.
            await Task.Delay(delay, cancellationToken);
            Restart();
        }
        
        /// <summary>
        /// Returns when the application has exited
        /// </summary>
        Task WaitForShutdownAsync(IHost host, CancellationToken token = default);
        CancellationToken ApplicationStopping { get; }
        CancellationToken ApplicationStopped { get; }

        /// <summary>
        /// Returned by ExitPlatformAsync as the process result.
        /// </summary>
        int ExitCode { get; }
    }
}
