/*
 * Calls an action until one call completes without throwing. After each failure it runs cleanup,
 * logs each distinct error once, and waits before the next attempt. The wait starts at
 * MinimumDelay and doubles up to MaximumDelay. RecoveryLogger fires only when success comes after
 * a failure. Only cancellation stops the retries early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    public static class RetryTask
    {
        public static Task RetryAsync(Func<Task> action, RetryTaskSettings settings = null, CancellationToken cancellationToken = default)
        {
            settings = settings ?? new RetryTaskSettings();
            // The given action is written into the settings object, so a settings instance passed
            // by the caller is changed by this call.
            settings.Action = action;
            return RetryAsync(settings, cancellationToken);
        }

        public static async Task RetryAsync(RetryTaskSettings settings, CancellationToken cancellationToken)
        {
            // With the defaults, the waits are 200 ms, 400 ms, 800 ms and so on up to 51.2 s.
            // After that, every wait is capped at 60 s.
            var delay = settings.MinimumDelay;
            string lasterror = null;
            while (true)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await settings.Action();
                    if (lasterror != null)
                    {
                        settings.RecoveryLogger?.Invoke();
                    }
                    break;

                }
                catch (Exception ex)
                {
                    try
                    {
                        if (settings.Cleanup != null)
                        {
                            await settings.Cleanup();
                        }
                    }
                    catch (Exception)
                    {
                        //ignore errors on cleanup
                    }
                    // Throws after cleanup has run, so the retry stops once the token is
                    // cancelled.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (lasterror != ex.Message + ex.StackTrace)
                    {
                        settings.ErrorLogger?.Invoke(ex);
                        lasterror = ex.Message + ex.StackTrace;
                    }

                    await Task.Delay(delay, cancellationToken);
                    // Doubles the wait after each failure. The cap below keeps it from growing
                    // past MaximumDelay.
                    delay += delay;
                    if (delay > settings.MaximumDelay)
                    {
                        delay = settings.MaximumDelay;
                    }
                }
            }
        }
    }
}
