/*
 * Runs an optional prepare delegate and then an optional worker delegate, over and over, until
 * cancellation ends the loop. A successful pass starts the next one at once, with no wait. A
 * failing pass runs cleanup and then waits RetryDelay before going again. A TaskRestartException
 * runs cleanup and goes again at once, with no wait. Each distinct error is logged once, and the
 * next successful pass reports recovery. Started and stopped loggers bracket the whole run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    public static class RepeatingTask
    {
        /// <summary>
        /// Exceptions from the cleanup delegate are swallowed, so a failing cleanup can neither end
        /// the loop nor replace the error being handled.
        /// </summary>
        private static async Task CleanupAsync(RepeatingTaskSettings settings)
        {
            try
            {
                if (settings.CleanupTask != null)
                {
                    await settings.CleanupTask();
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public static async Task LoopAsync(RepeatingTaskSettings settings = null, CancellationToken cancellationToken = default)
        {
            // With null settings the loop uses the defaults, which have no delegates and a
            // 10-second retry delay.
            settings = settings ?? new RepeatingTaskSettings();

            try
            {
                settings.StartedLogger?.Invoke();

                // Holds the message plus stack trace of the last logged error, so the same failure
                // repeating on every pass is logged only once.
                string lasterror = null;
                while (true)
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (settings.PrepareTask != null)
                        {
                            await settings.PrepareTask();
                        }
                        if (settings.WorkerTask!=null)
                        {
                            await settings.WorkerTask();
                        }

                        // Recovery is reported once, on the first successful pass that follows a
                        // logged error.
                        if (lasterror != null)
                        {
                            settings.RecoveryLogger?.Invoke();
                            lasterror = null;
                        }
                    }
                    catch (TaskRestartException trex)
                    {
                        // A restart leaves lasterror unchanged, applies no retry delay, and goes
                        // straight back to prepare.
                        settings.RestartLogger?.Invoke(trex);
                        await CleanupAsync(settings);
                    }
                    catch (Exception ex)
                    {
                        await CleanupAsync(settings);
                        // Once the token is cancelled, this throw escapes the loop. Otherwise
                        // every error is retried, including a worker's own
                        // OperationCanceledException.
                        cancellationToken.ThrowIfCancellationRequested();

                        // Suppose a pass fails twice from the same line with "timeout": only the
                        // first failure is logged. If the next failure says "refused", it is
                        // logged, because the message differs.
                        if (lasterror != ex.Message + ex.StackTrace)
                        {
                            settings.ErrorLogger?.Invoke(ex);
                            lasterror = ex.Message + ex.StackTrace;
                        }

                        // The wait is fixed at RetryDelay. Cancelling during the wait throws and
                        // ends the loop.
                        await Task.Delay(settings.RetryDelay, cancellationToken);
                    }
                }
            }
            finally
            {
                // Runs however the loop exits, whether by cancellation or by an exception thrown
                // from a logger.
                settings.StoppedLogger?.Invoke();
            }
        }
    }
}
