/*
 * Database-wins resolution with DeleteWins set, so deletes of rows still present are retried.
 */
using Microsoft.Extensions.Logging;

namespace Platform.EntityFramework.Concurrency;

public class ConcurrencyProcessingDeleteWinsThenDatabaseWins: ConcurrencyProcessingDatabaseWins {
    public ConcurrencyProcessingDeleteWinsThenDatabaseWins(ILoggerFactory loggerFactory) : base(loggerFactory) => DeleteWins = true;
}
