/*
 * Keeps a lock-guarded list of pending items for a background task: callers add items and trigger
 * scheduling, and the worker takes them all at once with Dequeue.
 */
using System.Collections.Generic;
using Platform.Logging.Extensions;
using System;
using System.Linq;

namespace Platform.Hosting.Tasks
{
    public abstract class WorkerBackgroundTask<TItem> : WorkerBackgroundTask
    {
        protected readonly List<TItem> Queue = new List<TItem>();

        public void Schedule(TItem item, TimeSpan schedule = default)
        {
            Enqueue(item);
            Schedule(schedule, false);
        }

        public void Schedule(IEnumerable<TItem> items, TimeSpan schedule = default)
        {
            Enqueue(items);
            Schedule(schedule, false);
        }

        public void Enqueue(TItem item)
        {
            Enqueue(new[] { item });
        }

        public void Enqueue(IEnumerable<TItem> items)
        {
            // An empty sequence returns without taking the lock, but the Schedule overloads still
            // call the base Schedule afterwards.
            if (!items.Any())
            {
                return;
            }
            lock (Queue)
            {
                Queue.AddRange(items);
            }
        }

        public void ResetQueue()
        {
            lock (Queue)
            {
                Queue.Clear();
            }
            Stop();
        }

        public TItem[] Dequeue()
        {
            lock (Queue)
            {
                // Copying and clearing under one lock means an item enqueued concurrently lands in
                // either this batch or the next, never both; an empty queue yields an empty array.
                var result = Queue.ToArray();
                Queue.Clear();
                return result;
            }
        }
    }
}
