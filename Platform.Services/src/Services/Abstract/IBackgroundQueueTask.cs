/*
 * Processes a batch of items at a given time and returns the wait before the next run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services.Abstract
{
    public interface IBackgroundQueueTask<TItem>
    {
        Task<TimeSpan?> RunAsync(DateTimeOffset now, IEnumerable<TItem> items, CancellationToken cancellationToken);
    }
}
