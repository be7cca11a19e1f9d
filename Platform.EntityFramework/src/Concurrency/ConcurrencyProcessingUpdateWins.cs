/*
 * Resolves concurrency conflicts so the client's pending changes win. For each modified or deleted
 * entry, the original values are replaced with the database's, so the retried save's concurrency
 * check matches the current row and overwrites it. StartSaving resets an attempt counter shared by
 * the sync and async paths, and each ShouldRetry call increments it and refuses after 100 rounds.
 * When a row no longer exists, DeleteWins decides between detaching the entry and giving up. Added
 * entries stop the retry.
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

public class ConcurrencyProcessingUpdateWins: IConcurrencyProcessing {
    private readonly ILogger Logger;
    private int              SaveCount;
    /// <summary>
    /// Set only by the delete-wins subclass. When an entry's row is missing, true detaches the
    /// entry, dropping its change, and false ends retrying.
    /// </summary>
    protected bool           DeleteWins;

    public ConcurrencyProcessingUpdateWins(ILoggerFactory loggerFactory) => this.Logger = loggerFactory.CreateLogger(this.GetType());

    public void StartSaving() => this.SaveCount = 0;

    public bool ShouldRetry(DbUpdateConcurrencyException ex) {
        if (++this.SaveCount > 100) return false;

        // Update original values from the database 
        return this.ResolveUpdateWins(ex);
    }

    public async Task<bool> ShouldRetryAsync(DbUpdateConcurrencyException ex, CancellationToken cancellationToken) {
        if (++this.SaveCount > 100) return false;

        // Update original values from the database 
        return await this.ResolveUpdateWinsAsync(ex, cancellationToken);
    }

    private bool ResolveUpdateWins(DbUpdateConcurrencyException ex) {
        this.Logger?.Warning(ex, "Handling concurrency error");

        // Update original values from the database 
        foreach (EntityEntry entry in ex.Entries.ToArray()) {
            // Only OriginalValues are overwritten; CurrentValues keep the client's edits, so the
            // retry writes them over whatever the database now holds.
            switch (entry.State) {
                case EntityState.Modified:
                case EntityState.Deleted: {
                    PropertyValues databaseValues = entry.GetDatabaseValues();

                    if (databaseValues != null)
                        entry.OriginalValues.SetValues(databaseValues);
                    else {
                        // A missing row cannot be updated or deleted again, so without DeleteWins
                        // the whole retry is abandoned; earlier entries keep their refreshed
                        // original values.
                        if (this.DeleteWins)
                            entry.State = EntityState.Detached;
                        else
                            return false;
                    }
                }
                    break;
                // An added entity has no stored row to read original values from, so retrying
                // stops.
                case EntityState.Added: return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Async twin of ResolveUpdateWins, with database reads honouring cancellationToken.
    /// </summary>
    private async Task<bool> ResolveUpdateWinsAsync(DbUpdateConcurrencyException ex, CancellationToken cancellationToken) {
        this.Logger?.Warning(ex, "Handling concurrency error");

        // Update original values from the database 
        foreach (EntityEntry entry in ex.Entries.ToArray()) {
            switch (entry.State) {
                case EntityState.Modified:
                case EntityState.Deleted: {
                    PropertyValues databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);

                    if (databaseValues != null)
                        entry.OriginalValues.SetValues(databaseValues);
                    else {
                        if (this.DeleteWins)
                            entry.State = EntityState.Detached;
                        else
                            return false;
                    }
                }
                    break;
                case EntityState.Added: return false;
            }
        }

        return true;
    }
}
