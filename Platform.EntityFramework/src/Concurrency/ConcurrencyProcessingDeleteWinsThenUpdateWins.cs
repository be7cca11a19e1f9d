/*
 * Update-wins resolution with DeleteWins set: entries whose row vanished are detached instead of
 * stopping retries.
 */
using Microsoft.Extensions.Logging;

namespace Platform.EntityFramework.Concurrency;

public class ConcurrencyProcessingDeleteWinsThenUpdateWins: ConcurrencyProcessingUpdateWins {
    public ConcurrencyProcessingDeleteWinsThenUpdateWins(ILoggerFactory loggerFactory) : base(loggerFactory) => DeleteWins = true;
}
