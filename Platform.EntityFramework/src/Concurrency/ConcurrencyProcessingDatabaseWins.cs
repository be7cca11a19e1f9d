/*
 * Resolves optimistic-concurrency conflicts so that database state wins, then tells the caller
 * whether to retry the save. StartSaving resets an attempt counter that the sync and async paths
 * share. Each ShouldRetry call increments that counter and refuses once it passes 100. For each
 * conflicting entry, a deleted entity whose row is gone is detached. If its row still exists, the
 * entry either only has its original values refreshed (DeleteWins) or is reverted to Unchanged. A
 * modified entry is reloaded, and an added one stops the retry.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.EntityFramework.Concurrency;

public class ConcurrencyProcessingDatabaseWins: IConcurrencyProcessing {
    private readonly ILogger Logger;
    /// <summary>
    /// Counts conflict rounds since the last StartSaving; nothing else resets it, so without
    /// StartSaving it keeps counting from earlier saves.
    /// </summary>
    private int              SaveCount;
    /// <summary>
    /// Set only by subclass constructors. When true, a deleted entry whose row still exists stays
    /// Deleted with refreshed original values, so the retried delete carries the current
    /// concurrency token.
    /// </summary>
    protected bool           DeleteWins;

    public ConcurrencyProcessingDatabaseWins(ILoggerFactory loggerFactory) => this.Logger = loggerFactory.CreateLogger(this.GetType());

    public void StartSaving() => this.SaveCount = 0;

    public bool ShouldRetry(DbUpdateConcurrencyException ex) {
        // Pre-increment means the 101st call returns false, so at most 100 conflict rounds are
        // resolved per save.
        if (++this.SaveCount > 100) return false;
        return this.ResolveDatabaseWins(ex);
    }

    public async Task<bool> ShouldRetryAsync(DbUpdateConcurrencyException ex, CancellationToken cancellationToken) {
        if (++this.SaveCount > 100) return false;
        return await this.ResolveDatabaseWinsAsync(ex, cancellationToken);
    }

    private async Task<bool> ResolveDatabaseWinsAsync(DbUpdateConcurrencyException ex, CancellationToken cancellationToken) {
        this.Logger?.Warning(ex, "Handling concurrency error");

        // Update values of the entity that failed to save from the database
        foreach (EntityEntry entry in ex.Entries.ToArray()) {
            // Entries in any other state, such as Unchanged or Detached, pass through untouched.
            switch (entry.State) {
                case EntityState.Deleted: {
                    PropertyValues databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);

                    if (databaseValues == null) // Deleted entity no longer exists in the database
                        entry.State = EntityState.Detached;
                    else if (this.DeleteWins)
                        entry.OriginalValues.SetValues(databaseValues);
                    else {
                        // Here the database row survives the delete. Both value sets take the
                        // database values and the entry becomes Unchanged, so the retry no longer
                        // deletes it.
                        entry.OriginalValues.SetValues(databaseValues);
                        entry.CurrentValues.SetValues(databaseValues);
                        entry.State = EntityState.Unchanged;
                    }

                    break;
                }

                case EntityState.Modified:
                    await entry.ReloadAsync(cancellationToken);

                    break;

                // An added entity has no stored values to refresh, so retrying stops. Entries
                // handled earlier in the loop keep the refresh already applied.
                case EntityState.Added: return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Synchronous twin of ResolveDatabaseWinsAsync with the same per-state rules.
    /// </summary>
    private bool ResolveDatabaseWins(DbUpdateConcurrencyException ex) {
        this.Logger?.Warning(ex, "Handling concurrency error");

        // Update values of the entity that failed to save from the database
        foreach (EntityEntry entry in ex.Entries.ToArray()) {
            switch (entry.State) {
                case EntityState.Deleted: {
                    PropertyValues databaseValues = entry.GetDatabaseValues();

                    if (databaseValues == null) // Deleted entity no longer exists in the database
                        entry.State = EntityState.Detached;
                    else if (this.DeleteWins)
                        entry.OriginalValues.SetValues(databaseValues);
                    else {
                        entry.OriginalValues.SetValues(databaseValues);
                        entry.CurrentValues.SetValues(databaseValues);
                        entry.State = EntityState.Unchanged;
                    }

                    break;
                }

                case EntityState.Modified:
                    entry.Reload();

                    break;

                case EntityState.Added: return false;
            }
        }

        return true;
    }
}
