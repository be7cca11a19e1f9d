/*
 * Settings read by DatabaseExceptionResolver: a null Retries turns retrying off, and Delay shapes
 * the backoff between attempts.
 */
using Platform.DependencyInjection;
using Platform.Delays;

namespace Platform.EntityFramework
{
    [OptionsRegistration("App:DatabaseErrorHandling")]
    public class DatabaseExceptionResolverOptions {
        public int? Retries { get; set; }

        public ExponentialBackoffDelaySettings Delay { get; set; } = new();
    }
}
