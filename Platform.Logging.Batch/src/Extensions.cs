/*
 * Lets callers ask batch loggers to flush through any ILogger. FlushAsync raises a static event
 * with one shared args object, handlers add their flush tasks to its list, and the returned task
 * finishes when all of them do.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Platform.Logging
{
    public delegate void PlatformBatchLoggerFlushEventHandler(object sender, PlatformBatchLoggerFlushEventArgs args);

    public class PlatformBatchLoggerFlushEventArgs
    {
        public CancellationToken CancellationToken { get; private set; }

        public PlatformBatchLoggerFlushEventArgs(CancellationToken cancellationToken = default)
        {
            CancellationToken = cancellationToken;
        }

        /// <summary>
        /// Handlers append to this list during the event; the caller awaits it afterwards.
        /// </summary>
        public List<Task> FlushTasks { get; set; } = new();
    }

    public static class ILoggerFlushRequestExtensions
    {
        internal static event PlatformBatchLoggerFlushEventHandler FlushRequested;

        public static Task FlushAsync(this ILogger logger, CancellationToken cancellationToken = default)
        {
            if (logger == null)
            {
                return Task.CompletedTask;
            }
            var args = new PlatformBatchLoggerFlushEventArgs(cancellationToken);
            // Sender is null and the logger is not passed, so every subscriber flushes, whichever
            // logger called.
            FlushRequested?.Invoke(null, args);
            // With no subscribers, or none adding tasks, an already completed task is returned.
            if (args.FlushTasks.Count > 0)
            {
                return Task.WhenAll(args.FlushTasks);
            }
            return Task.CompletedTask;
        }
    }
}
