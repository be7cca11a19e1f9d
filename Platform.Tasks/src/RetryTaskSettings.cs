/*
 * Configures RetryTask.RetryAsync: the action to retry, an optional cleanup run after each
 * failure, the loggers, and the bounds of the doubling delay.
 */
using System;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    public class RetryTaskSettings
    {
        public Action< Exception> ErrorLogger { get; set; }

        public Action RecoveryLogger { get; set; }

        public TimeSpan MinimumDelay { get; set; } = TimeSpan.FromMilliseconds(200);

        public TimeSpan MaximumDelay { get; set; } = TimeSpan.FromMinutes(1);

        public Func<Task> Action { get; set; }

        public Func<Task> Cleanup { get; set; }
    }
}
