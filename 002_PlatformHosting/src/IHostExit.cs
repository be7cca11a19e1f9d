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
            // The token is not passed to the delay, so cancelling does not stop the pending exit.
            await Task.Delay(delay);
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
            // As with ExitAsync, the delay ignores the token, so the failure is always reported.
            await Task.Delay(delay);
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
            // The delay ignores the token, so the restart is always requested.
            await Task.Delay(delay);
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
