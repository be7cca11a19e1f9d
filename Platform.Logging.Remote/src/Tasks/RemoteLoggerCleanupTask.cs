/*
 * Background task that cleans up the "Remote" log file, which it builds with the same arguments
 * the middleware uses, and then asks to run again a day later.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Platform.Hosting;
using Platform.Logging.FileLogger;
using Platform.Models;

namespace Platform.Logging.Remote.Tasks
{
    internal class RemoteLoggerCleanupTask : WorkerBackgroundTask
    {
        #region Dependencies

        private readonly IConfiguration Configuration;

        #endregion

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        public RemoteLoggerCleanupTask(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <inheritdoc/>
        protected override async Task<TimeSpan?> OnRunAsync(ApplicationMoment now, CancellationToken cancellationToken)
        {
            // Initializes variables
            var logFile = new LogFile(Configuration, "Remote", null);

            // Initializes log file cleanup
            if (logFile.IsCleanupConfigured())
            {
                // Cleanup runs only when the log file reports that it is configured; otherwise the
                // run does nothing.
                await logFile.CleanupLoggingAsync(cancellationToken);
            }

            // Returned even when no cleanup ran, so the check repeats daily.
            return TimeSpan.FromDays(1);
        }
    }
}
