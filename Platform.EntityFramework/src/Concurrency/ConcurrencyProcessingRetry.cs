/*
 * Handles a concurrency conflict by logging it and approving a retry of the whole change set,
 * leaving entry values untouched. The attempt counter is reset by StartSaving and incremented
 * before the check, so the 101st call returns false. The async variant wraps the same result in a
 * completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.EntityFramework.Concurrency;

public class ConcurrencyProcessingRetry: IConcurrencyProcessing {
    private readonly ILogger Logger;
    private int              SaveCount;

    public ConcurrencyProcessingRetry(ILoggerFactory loggerFactory) => this.Logger = loggerFactory.CreateLogger(this.GetType());

    public void StartSaving() => this.SaveCount = 0;

    public bool ShouldRetry(DbUpdateConcurrencyException ex) {
        if (++this.SaveCount > 100) return false;
        this.Logger?.Warning(ex, "Handling concurrency error");

        return true;
    }

    public Task<bool> ShouldRetryAsync(DbUpdateConcurrencyException ex, CancellationToken cancellationToken) {
        if (++this.SaveCount > 100) return Task.FromResult(false);
        this.Logger?.Warning(ex, "Handling concurrency error");

        return Task.FromResult(true);
    }
}
