/*
 * Maps a ConcurrencyMode to a new conflict handler and is registered as the singleton
 * IConcurrencyProcessingFactory.
 */
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;

namespace Platform.EntityFramework.Concurrency;

[Singleton(typeof(IConcurrencyProcessingFactory))]
internal class ConcurrencyProcessingFactory: IConcurrencyProcessingFactory {
    private readonly ILoggerFactory LoggerFactory;

    public ConcurrencyProcessingFactory(ILoggerFactory loggerFactory) => this.LoggerFactory = loggerFactory;

    /// <summary>
    /// Builds a fresh handler on every call, because each handler keeps its own attempt counter
    /// that a shared instance would mix across saves. Null, Fail, None and any unlisted value fall
    /// through to return null.
    /// </summary>
    public IConcurrencyProcessing Create(ConcurrencyMode? concurrencyMode) {
        if (concurrencyMode != null)
            switch (concurrencyMode) {
                case ConcurrencyMode.Retry: return new ConcurrencyProcessingRetry(this.LoggerFactory);
                case ConcurrencyMode.UpdateWins: return new ConcurrencyProcessingUpdateWins(this.LoggerFactory);
                case ConcurrencyMode.DeleteWinsThenUpdateWins: return new ConcurrencyProcessingDeleteWinsThenUpdateWins(this.LoggerFactory);
                case ConcurrencyMode.DatabaseWins: return new ConcurrencyProcessingDatabaseWins(this.LoggerFactory);
                case ConcurrencyMode.DeleteWinsThenDatabaseWins: return new ConcurrencyProcessingDeleteWinsThenDatabaseWins(this.LoggerFactory);
            }

        return default;
    }
}
