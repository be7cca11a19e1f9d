/*
 * Adds a locked item queue to the worker: Enqueue appends items, Schedule also requests a run,
 * Dequeue takes and empties the queue under one lock, and ResetQueue empties it and cancels the
 * pending run.
 */
namespace Platform.Services.Hosted;
using System;
using System.Collections.Generic;
using System.Linq;

public abstract class WorkerBackgroundTask<TItem> : WorkerBackgroundTask
{
    protected readonly   List<TItem> Queue = new List<TItem>();

    /// <summary>
    /// Enqueues before scheduling, so the run that Schedule wakes already has the item available.
    /// </summary>
    public void Schedule(TItem item, TimeSpan schedule = default)
    {
        Enqueue(item);

        Schedule(schedule);
    }

    public void Schedule(IEnumerable<TItem> items, TimeSpan schedule = default)
    {
        Enqueue(items);

        Schedule(schedule);
    }

    public void Enqueue(TItem item)
    {
        Enqueue(new[] { item });
    }

    public void Enqueue(IEnumerable<TItem> items)
    {
        // Empty input returns before taking the lock; a non-empty sequence is enumerated twice,
        // once by Any and once by AddRange.
        if (items.Any() == false)
        {
            return;
        }

        lock (this.Queue)
        {
            this.Queue.AddRange(items);
        }
    }

    public void ResetQueue()
    {
        lock (this.Queue)
        {
            this.Queue.Clear();
        }

        // Stop clears NextRun, so no run is pending until the next Schedule or Run.
        Stop();
    }

    public TItem[] Dequeue()
    {
        lock (this.Queue)
        {
            // Copying and clearing under one lock keeps concurrently enqueued items from being
            // lost or returned twice.
            var items = this.Queue.ToArray();

            this.Queue.Clear();

            return items;
        }
    }
}
