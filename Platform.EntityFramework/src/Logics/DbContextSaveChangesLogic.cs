/*
 * Runs a DbContext save as a guarded pipeline. Interceptors are created for each save and get a
 * pre-save pass that repeats until they stop reporting changes. The context then writes without
 * accepting changes, interceptors are told the save happened, the change tracker is optionally
 * accepted, and interceptors are told again. Optimistic concurrency conflicts are retried in a
 * loop, each time asking either a caller-supplied handler or a built-in strategy chosen by
 * ConcurrencyMode to patch the conflicting entries. Other update failures go to every registered
 * exception processor and are rethrown, and the SaveCount field serves both paths as in-progress
 * flag and retry counter.
 */
namespace Platform.EntityFramework.Logics
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading;
    using global::System.Threading.Tasks;

    using global::Microsoft.EntityFrameworkCore;
    using global::Microsoft.EntityFrameworkCore.ChangeTracking;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Microsoft.Extensions.Logging;

    using global::Platform.EntityFramework;
    using global::Platform.EntityFramework.Exceptions;
    using global::Platform.DependencyInjection;
    using global::Platform.Logging;
    using global::Platform.Services;

    /// <summary>
    /// Generic over the concrete context so handlers and interceptors receive it typed; Context is
    /// readonly, so an instance stays bound to the one context it was built with.
    /// </summary>
    internal class DbContextSaveChangesLogic<TContext> where TContext : PlatformDbContext<TContext>
    {
        private readonly TContext Context;
        private readonly ConcurrencyMode ConcurrencyMode;
        private readonly AsyncConcurrencyHandler<TContext> AsyncConcurrencyHandler;
        private readonly ConcurrencyHandler<TContext> ConcurrencyHandler;
        private readonly ILogger Logger;
        private readonly ISaveChangesInterceptorFactory<TContext> SaveChangesInterceptorFactory;
        private readonly IEnumerable<IDbContextExceptionProcessor> ExceptionProcessors;
        /// <summary>
        /// -1 means no save is running; during a save it counts concurrency retries from 0, and
        /// both save methods put it back to -1 in their finally blocks.
        /// </summary>
        private int SaveCount = -1;

        /// <summary>
        /// Uses a built-in conflict strategy; the default Fail mode, like any mode the switch does
        /// not match, makes the first conflict rethrow.
        /// </summary>
        public DbContextSaveChangesLogic(TContext context, ConcurrencyMode concurrencyMode = ConcurrencyMode.Fail)
        {
            // Services come from the host provider when one exists; with none, Logger and the
            // interceptor factory stay null and the processor list is empty, so saves run with no
            // interceptors or processors.
            Logger = HostServiceProvider.GetHostServiceProvider()?.GetService<ILogger<DbContextSaveChangesLogic<TContext>>>();
            SaveChangesInterceptorFactory = HostServiceProvider.GetHostServiceProvider()?.GetService<ISaveChangesInterceptorFactory<TContext>>();
            ExceptionProcessors = HostServiceProvider.GetHostServiceProvider()?.GetServices<IDbContextExceptionProcessor>() ?? [];
            ConcurrencyMode = concurrencyMode;
            Context = context;
        }

        /// <summary>
        /// Supplies a conflict callback that only SaveChangesAsync consults; SaveChanges on an
        /// instance built this way falls back to ConcurrencyMode, which this constructor leaves at
        /// its default value.
        /// </summary>
        public DbContextSaveChangesLogic(TContext context, AsyncConcurrencyHandler<TContext> concurrencyHandler)
        {
            Logger = HostServiceProvider.GetHostServiceProvider()?.GetService<ILogger<DbContextSaveChangesLogic<TContext>>>();
            SaveChangesInterceptorFactory = HostServiceProvider.GetHostServiceProvider()?.GetService<ISaveChangesInterceptorFactory<TContext>>();
            ExceptionProcessors = HostServiceProvider.GetHostServiceProvider()?.GetServices<IDbContextExceptionProcessor>() ?? [];
            AsyncConcurrencyHandler = concurrencyHandler;
            Context = context;
        }

        /// <summary>
        /// Supplies a conflict callback that only SaveChanges consults; SaveChangesAsync on such an
        /// instance falls back to ConcurrencyMode at its default value.
        /// </summary>
        public DbContextSaveChangesLogic(TContext context, ConcurrencyHandler<TContext> concurrencyHandler)
        {
            Logger = HostServiceProvider.GetHostServiceProvider()?.GetService<ILogger<DbContextSaveChangesLogic<TContext>>>();
            SaveChangesInterceptorFactory = HostServiceProvider.GetHostServiceProvider()?.GetService<ISaveChangesInterceptorFactory<TContext>>();
            ExceptionProcessors = HostServiceProvider.GetHostServiceProvider()?.GetServices<IDbContextExceptionProcessor>() ?? [];
            ConcurrencyHandler = concurrencyHandler;
            Context = context;
        }

        /// <summary>
        /// Returns the row count the context reports for the successful attempt, or -1 without
        /// saving if a save is already running on this instance.
        /// </summary>
        public int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            // A call made while this instance is mid-save, for example from inside an interceptor,
            // is refused here rather than starting a second pipeline.
            if (SaveCount != -1)
                return -1;

            SaveCount = 0;
            // Interceptors are created fresh for each save; with no factory the array is empty and
            // every hook loop does nothing.
            var interceptors = SaveChangesInterceptorFactory?.CreateInterceptors(Context) ?? [];
            try
            {
                using (var duration = new DurationGuard(TimeSpan.FromSeconds(3), Logger, "SaveChanges"))
                {
                    // The pre-save pass runs once, before the retry loop, so conflict retries do
                    // not run it again.
                    OnSavingChanges(interceptors);
                    while (true)
                    {
                        try
                        {
                            // Changes are not accepted here so that OnSavedChanges still sees
                            // entries in their pre-save states; acceptance happens below only if
                            // the caller asked for it.
                            var result = Context.SaveChanges(acceptAllChangesOnSuccess: false);
                            // If an interceptor throws here the rows are already written but the
                            // tracker has not accepted them.
                            OnSavedChanges(interceptors);
                            if (acceptAllChangesOnSuccess)
                                Context.ChangeTracker.AcceptAllChanges();
                            // Runs whether or not AcceptAllChanges was called.
                            OnAcceptedChanges(interceptors);
                            return result;
                        }
                        catch (DbUpdateConcurrencyException ex)
                        {
                            // True sends the loop back to call SaveChanges with the patched
                            // entries; false rethrows the conflict, which the outer filter then
                            // lets pass untouched.
                            if (!ShouldRetry(ex))
                                throw;
                        }
                    }
                }
            }
            catch (DbUpdateException ex) when (ex is not DbUpdateConcurrencyException)
            {
                // Each processor sees the failure before it is rethrown unchanged; concurrency
                // failures are excluded by the filter, so they reach the caller without
                // processing.
                foreach (var processor in ExceptionProcessors)
                    processor.ProcessException(ex);
                throw;
            }
            finally
            {
                OnDisposeInterceptors(interceptors);
                // Resetting here lets the instance save again after both success and failure.
                SaveCount = -1;
            }
        }

        /// <summary>
        /// Mirrors SaveChanges step for step, awaiting each hook and passing the token to the
        /// context, the hooks and the resolvers.
        /// </summary>
        public async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            if (SaveCount != -1)
                return -1;

            SaveCount = 0;
            var interceptors = SaveChangesInterceptorFactory?.CreateInterceptors(Context) ?? [];

            try
            {
                using (var duration = new DurationGuard(TimeSpan.FromSeconds(3), Logger, "SaveChangesAsync"))
                {
                    await OnSavingChangesAsync(interceptors, cancellationToken);

                    while (true)
                    {
                        try
                        {
                            var result = await Context.SaveChangesAsync(acceptAllChangesOnSuccess: false, cancellationToken);
                            await OnSavedChangesAsync(interceptors, cancellationToken);

                            if (acceptAllChangesOnSuccess)
                                Context.ChangeTracker.AcceptAllChanges();

                            await OnAcceptedChangesAsync(interceptors, cancellationToken);
                            return result;
                        }
                        catch (DbUpdateConcurrencyException ex)
                        {
                            // Uses the async resolver, so a handler given to the
                            // AsyncConcurrencyHandler constructor applies only on this path.
                            if (!await ShouldRetryAsync(ex, cancellationToken))
                                throw;
                        }
                    }
                }
            }
            catch (DbUpdateException ex) when (ex is not DbUpdateConcurrencyException)
            {
                foreach (var processor in ExceptionProcessors)
                    processor.ProcessException(ex);
                throw;
            }
            finally
            {
                await OnDisposeInterceptorsAsync(interceptors);
                SaveCount = -1;
            }
        }

        private async Task<bool> ShouldRetryAsync(DbUpdateConcurrencyException ex, CancellationToken cancellationToken)
        {
            // SaveCount starts at 0 for each save, so the first conflict makes it 1; conflicts 1
            // through 100 may be retried and the 101st returns false, ending the save with that
            // exception.
            if (++SaveCount > 100)
                return false;

            // A caller handler replaces the built-in strategies entirely, and its result is the
            // retry decision.
            if (AsyncConcurrencyHandler is not null)
                return await AsyncConcurrencyHandler(Context, ex, cancellationToken);

            // Fail and any other unmatched mode give no retry.
            return ConcurrencyMode switch
            {
                ConcurrencyMode.DatabaseWins => await ResolveDatabaseWinsAsync(ex, false, cancellationToken),
                ConcurrencyMode.DeleteWinsThenDatabaseWins => await ResolveDatabaseWinsAsync(ex, true, cancellationToken),
                ConcurrencyMode.UpdateWins => await ResolveUpdateWinsAsync(ex, false, cancellationToken),
                ConcurrencyMode.DeleteWinsThenUpdateWins => await ResolveUpdateWinsAsync(ex, true, cancellationToken),
                _ => false,
            };
        }

        /// <summary>
        /// Synchronous twin of ShouldRetryAsync with the same 100-retry cap, consulting
        /// ConcurrencyHandler instead of the async one.
        /// </summary>
        private bool ShouldRetry(DbUpdateConcurrencyException ex)
        {
            if (++SaveCount > 100)
                return false;

            if (ConcurrencyHandler is not null)
                return ConcurrencyHandler(Context, ex);

            return ConcurrencyMode switch
            {
                ConcurrencyMode.DatabaseWins => ResolveDatabaseWins(ex, false),
                ConcurrencyMode.DeleteWinsThenDatabaseWins => ResolveDatabaseWins(ex, true),
                ConcurrencyMode.UpdateWins => ResolveUpdateWins(ex, false),
                ConcurrencyMode.DeleteWinsThenUpdateWins => ResolveUpdateWins(ex, true),
                _ => false,
            };
        }

        /// <summary>
        /// Makes database state win for each conflicting entry and returns true to retry, or false
        /// at the first Added entry; entries in any other state are left as they are.
        /// </summary>
        private async Task<bool> ResolveDatabaseWinsAsync(DbUpdateConcurrencyException ex, bool deleteWins, CancellationToken cancellationToken)
        {
            Logger?.Warning(ex, $"Handling concurrency error with {ConcurrencyMode}");

            // Walks a copied array because entry states are changed while walking.
            foreach (EntityEntry entry in ex.Entries.ToArray())
            {
                switch (entry.State)
                {
                    case EntityState.Deleted:
                        PropertyValues databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);
                        // Null means the row no longer exists, so the pending delete is dropped by
                        // detaching; with deleteWins the original values are refreshed so the
                        // retried delete matches the current row; otherwise the entry is reset to
                        // the database row and the local delete is abandoned.
                        if (databaseValues is null)
                            entry.State = EntityState.Detached;
                        else if (deleteWins)
                            entry.OriginalValues.SetValues(databaseValues);
                        else
                        {
                            entry.OriginalValues.SetValues(databaseValues);
                            entry.CurrentValues.SetValues(databaseValues);
                            entry.State = EntityState.Unchanged;
                        }
                        continue;
                    case EntityState.Modified:
                        // Reload overwrites current and original values with the database row,
                        // discarding local edits; EF Core detaches the entry if the row is gone.
                        await entry.ReloadAsync(cancellationToken);
                        continue;
                    case EntityState.Added:
                        // An insert conflict is not resolved here, so the save is not retried and
                        // later entries are not visited.
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Synchronous twin of ResolveDatabaseWinsAsync with identical per-state rules.
        /// </summary>
        private bool ResolveDatabaseWins(DbUpdateConcurrencyException ex, bool deleteWins)
        {
            Logger?.Warning(ex, $"Handling concurrency error with {ConcurrencyMode}");

            foreach (EntityEntry entry in ex.Entries.ToArray())
            {
                switch (entry.State)
                {
                    case EntityState.Deleted:
                        PropertyValues databaseValues = entry.GetDatabaseValues();
                        if (databaseValues is null)
                            entry.State = EntityState.Detached;
                        else if (deleteWins)
                            entry.OriginalValues.SetValues(databaseValues);
                        else
                        {
                            entry.OriginalValues.SetValues(databaseValues);
                            entry.CurrentValues.SetValues(databaseValues);
                            entry.State = EntityState.Unchanged;
                        }
                        continue;
                    case EntityState.Modified:
                        entry.Reload();
                        continue;
                    case EntityState.Added:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps local current values and only moves OriginalValues to the database row, so the
        /// retried update or delete passes the concurrency check and overwrites the other writer.
        /// </summary>
        private async Task<bool> ResolveUpdateWinsAsync(DbUpdateConcurrencyException ex, bool deleteWins, CancellationToken cancellationToken)
        {
            Logger?.Warning(ex, $"Handling concurrency error with {ConcurrencyMode}");

            foreach (EntityEntry entry in ex.Entries.ToArray())
            {
                switch (entry.State)
                {
                    case EntityState.Modified:
                    case EntityState.Deleted:
                        PropertyValues databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);
                        // When the row was deleted elsewhere, deleteWins detaches the entry so the
                        // remote delete stands, even against a local update; without it the method
                        // returns false and the conflict is rethrown.
                        if (databaseValues is not null)
                            entry.OriginalValues.SetValues(databaseValues);
                        else if (deleteWins)
                            entry.State = EntityState.Detached;
                        else
                            return false;
                        continue;
                    case EntityState.Added:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Synchronous twin of ResolveUpdateWinsAsync with identical per-state rules.
        /// </summary>
        private bool ResolveUpdateWins(DbUpdateConcurrencyException ex, bool deleteWins)
        {
            Logger?.Warning(ex, $"Handling concurrency error with {ConcurrencyMode}");

            foreach (EntityEntry entry in ex.Entries.ToArray())
            {
                switch (entry.State)
                {
                    case EntityState.Modified:
                    case EntityState.Deleted:
                        PropertyValues databaseValues = entry.GetDatabaseValues();
                        if (databaseValues is not null)
                            entry.OriginalValues.SetValues(databaseValues);
                        else if (deleteWins)
                            entry.State = EntityState.Detached;
                        else
                            return false;
                        continue;
                    case EntityState.Added:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs all interceptors in passes until a pass reports no change, since one interceptor's
        /// edits may give others new work; an interceptor's first true result is recorded and every
        /// later call to it passes nested true. Example with A and B: pass 1 A returns true; pass 2
        /// A (nested) false, B true; pass 3 both nested and false, so the loop ends. With exactly
        /// one interceptor the loop stops after one pass even if it reports a change; with none,
        /// one empty pass runs.
        /// </summary>
        private async Task OnSavingChangesAsync(ISaveChangesInterceptor<TContext>[] interceptors, CancellationToken cancellationToken)
        {
            var runcount = 0;
            var changes = new HashSet<ISaveChangesInterceptor<TContext>>();
            bool changed;
            do
            {
                // More than 1000 passes aborts the save with a plain Exception, bounding
                // interceptors that keep reporting changes.
                if (++runcount > 1000)
                    throw new Exception("Infinite Loop Detected");
                changed = false;
                foreach (var interceptor in interceptors)
                {
                    try
                    {
                        // Each interceptor call is wrapped in a DurationGuard given a three-second
                        // span and the hook name.
                        using (var durationGuard = new DurationGuard(TimeSpan.FromSeconds(3), Logger, "OnSavingChangesAsync"))
                        {
                            var nested = changes.Contains(interceptor);
                            if (await interceptor.OnSavingChangesAsync(nested: nested, cancellationToken))
                            {
                                if (!nested)
                                    changes.Add(interceptor);
                                changed = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The first failing interceptor stops the pass; its error is logged and
                        // wrapped with the interceptor's name, and that wrapper is what the caller
                        // receives.
                        var message = "Error before save changes async in interceptor " + interceptor.Name;
                        Logger.Error(ex, message);
                        throw new DbUpdateBusinessLogicException(message: message, name: interceptor.Name, innerException: ex);
                    }
                }
            }
            while (changed && interceptors.Length != 1);
        }

        /// <summary>
        /// Runs each interceptor once after the database write, in array order, stopping at the
        /// first failure.
        /// </summary>
        private async Task OnSavedChangesAsync(ISaveChangesInterceptor<TContext>[] interceptors, CancellationToken cancellationToken)
        {
            foreach (var interceptor in interceptors)
            {
                try
                {
                    await interceptor.OnSavedChangesAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    var message = "Error after save changes async in interceptor " + interceptor.Name;
                    Logger.Error(ex, message);
                    throw new DbUpdateBusinessLogicException(message: message, name: interceptor.Name, innerException: ex);
                }
            }
        }

        /// <summary>
        /// Runs each interceptor once after the optional AcceptAllChanges, wrapping a failure the
        /// same way.
        /// </summary>
        private async Task OnAcceptedChangesAsync(ISaveChangesInterceptor<TContext>[] interceptors, CancellationToken cancellationToken)
        {
            foreach (var interceptor in interceptors)
            {
                try
                {
                    await interceptor.OnAcceptedChangesAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    var message = "Error after accept changes async in interceptor " + interceptor.Name;
                    Logger.Error(ex, message);
                    throw new DbUpdateBusinessLogicException(message: message, name: interceptor.Name, innerException: ex);
                }
            }
        }

        private async Task OnDisposeInterceptorsAsync(ISaveChangesInterceptor<TContext>[] interceptors)
        {
        }

        /// <summary>
        /// Synchronous twin of OnSavingChangesAsync with the same pass rules, nested flag,
        /// 1000-pass cap and error wrapping.
        /// </summary>
        private void OnSavingChanges(ISaveChangesInterceptor<TContext>[] interceptors)
        {
            var runcount = 0;
            var changes = new HashSet<ISaveChangesInterceptor<TContext>>();
            bool changed;
            do
            {
                if (++runcount > 1000)
                    throw new Exception("Infinite Loop Detected");
                changed = false;
                foreach (var interceptor in interceptors)
                {
                    try
                    {
                        using (var durationGuard = new DurationGuard(TimeSpan.FromSeconds(3), Logger, "OnSavingChanges"))
                        {
                            var nested = changes.Contains(interceptor);
                            if (interceptor.OnSavingChanges(nested: nested))
                            {
                                if (!nested)
                                    changes.Add(interceptor);
                                changed = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        var message = "Error before save changes in interceptor " + interceptor.Name;
                        Logger.Error(ex, message);
                        throw new DbUpdateBusinessLogicException(message: message, name: interceptor.Name, innerException: ex);
                    }
                }
            }
            while (changed && interceptors.Length != 1);
        }

        /// <summary>
        /// Synchronous twin of OnSavedChangesAsync; one call per interceptor, first failure ends
        /// the save.
        /// </summary>
        private void OnSavedChanges(ISaveChangesInterceptor<TContext>[] interceptors)
        {
            foreach (var interceptor in interceptors)
            {
                try
                {
                    interceptor.OnSavedChanges();
                }
                catch (Exception ex)
                {
                    var message = "Error after save changes in interceptor " + interceptor.Name;
                    Logger.Error(ex, message);
                    throw new DbUpdateBusinessLogicException(message: message, name: interceptor.Name, innerException: ex);
                }
            }
        }

        /// <summary>
        /// Synchronous twin of OnAcceptedChangesAsync; one call per interceptor, first failure ends
        /// the save.
        /// </summary>
        private void OnAcceptedChanges(ISaveChangesInterceptor<TContext>[] interceptors)
        {
            foreach (var interceptor in interceptors)
            {
                try
                {
                    interceptor.OnAcceptedChanges();
                }
                catch (Exception ex)
                {
                    var message = "Error after accept changes in interceptor " + interceptor.Name;
                    Logger.Error(ex, message);
                    throw new DbUpdateBusinessLogicException(message: message, name: interceptor.Name, innerException: ex);
                }
            }
        }

        private void OnDisposeInterceptors(ISaveChangesInterceptor<TContext>[] interceptors)
        {
        }
    }
}
