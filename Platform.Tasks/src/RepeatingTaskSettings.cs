/*
 * Holds the delegates and loggers that RepeatingTask.LoopAsync calls. Any of them may be null, and
 * a null one is skipped.
 */
using System;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    public class RepeatingTaskSettings
    {
        public Action StartedLogger { get; set; }

        public Action StoppedLogger { get; set; }

        public Action<Exception> RestartLogger { get; set; }

        public Action<Exception> ErrorLogger { get; set; }

        public Action RecoveryLogger { get; set; }

        /// <summary>
        /// Waited after each ordinary error. Restarts and successful passes do not wait.
        /// </summary>
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(10);

        public Func<Task> PrepareTask { get; set; }

        public Func<Task> WorkerTask { get; set; }

        public Func<Task> CleanupTask { get; set; }
    }
}
