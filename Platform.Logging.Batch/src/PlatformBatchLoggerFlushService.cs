/*
 * Fans one flush request out to every registered flush provider at once and completes when all
 * their tasks finish.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging;

internal class PlatformBatchLoggerFlushService : ILoggerFlush
{
    private readonly ILoggerFlushProvider[] FlushProviders;

    /// <summary>
    /// The injected sequence is copied once into an array, so each flush reuses that snapshot.
    /// </summary>
    public PlatformBatchLoggerFlushService(IEnumerable<ILoggerFlushProvider> flushProviders) =>
        FlushProviders = flushProviders.ToArray();
    
    /// <summary>
    /// Each provider gets the same token. An empty provider list completes at once, and any faulted
    /// provider faults the combined task.
    /// </summary>
    async Task ILoggerFlush.FlushAsync(CancellationToken cancellationToken) =>
        await Task.WhenAll(FlushProviders.Select(p => p.FlushAsync(cancellationToken)).ToList());
}
