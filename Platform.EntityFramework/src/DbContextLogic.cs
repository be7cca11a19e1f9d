/*
 * Wraps a DbContext's save so that each save runs interceptors created for that call, retries
 * after optimistic-concurrency conflicts, and hands other update failures to registered exception
 * processors. SaveChanges and SaveChangesAsync follow the same path. First the interceptors'
 * saving hooks run until none reports a change. Then the context saves without accepting changes,
 * the saved hooks run, changes are accepted if asked, and the accepted hooks run. On a conflict, a
 * handler delegate or a ConcurrencyMode strategy edits the failing entries and the save loops
 * again. The SaveCount field, shared by both save methods and the retry checks, marks whether a
 * save is running and counts its retries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.EntityFramework.Exceptions;
using Platform.Logging;
using Platform.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework
{
  /// <summary>
  /// Called by ShouldRetryAsync with the context and the conflict; returning true makes
  /// SaveChangesAsync try the save again, and false rethrows the exception to the caller.
  /// </summary>
  public delegate Task<bool> AsyncConcurrencyHandler<TContext>(TContext context, DbUpdateConcurrencyException exception, CancellationToken cancellationToken) where TContext : DbContext;

  public class DbContextLogic<TContext> where TContext : DbContext
  {
    private readonly TContext Context;
    private readonly ConcurrencyMode ConcurrencyMode;
    private readonly AsyncConcurrencyHandler<TContext> AsyncConcurrencyHandler;
    private readonly ConcurrencyHandler<TContext> ConcurrencyHandler;
    /// <summary>
    /// Null when there is no host service provider or no ILoggerFactory; the resolve methods guard
    /// with ?., the interceptor hooks do not.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger Logger;
    /// <summary>
    /// Optional factory asked on every save for a fresh interceptor array over Context; when
    /// absent, the save uses an empty array and every hook loop does nothing.
    /// </summary>
    private readonly ISaveChangesInterceptorFactory<TContext> SaveChangesInterceptorFactory;
    /// <summary>
    /// Falls back to an empty sequence when no host provider exists, so the failure handler can
    /// enumerate it without a null check.
    /// </summary>
    private readonly IEnumerable<IDbContextExceptionProcessor> ExceptionProcessors;

    public DbContextLogic(TContext context, ConcurrencyMode concurrencyMode = ConcurrencyMode.Fail)
    {
      // Services are looked up once here from the host provider, so registrations made after
      // construction are not seen by this instance.
      Logger = HostServiceProvider.GetHostServiceProvider()?.GetService<ILoggerFactory>()?.CreateLogger("PlatformDbContext");
      SaveChangesInterceptorFactory = HostServiceProvider.GetHostServiceProvider()?.GetService<ISaveChangesInterceptorFactory<TContext>>();
      ExceptionProcessors = HostServiceProvider.GetHostServiceProvider()?.GetServices<IDbContextExceptionProcessor>() ?? Array.Empty<IDbContextExceptionProcessor>();
      ConcurrencyMode = concurrencyMode;
      Context = context;
    }

    /// <summary>
    /// ConcurrencyMode is left at its default here and ConcurrencyHandler stays null, so the
    /// synchronous SaveChanges path still uses the switch in ShouldRetry.
    /// </summary>
    public DbContextLogic(TContext context, AsyncConcurrencyHandler<TContext> concurrencyHandler)
    {
      Logger = HostServiceProvider.GetHostServiceProvider()?.GetService<ILoggerFactory>()?.CreateLogger("PlatformDbContext");
      SaveChangesInterceptorFactory = HostServiceProvider.GetHostServiceProvider()?.GetService<ISaveChangesInterceptorFactory<TContext>>();
      ExceptionProcessors = HostServiceProvider.GetHostServiceProvider()?.GetServices<IDbContextExceptionProcessor>() ?? Array.Empty<IDbContextExceptionProcessor>();
      AsyncConcurrencyHandler = concurrencyHandler;
      Context = context;
    }

    /// <summary>
    /// Only the synchronous path calls this handler; SaveChangesAsync finds AsyncConcurrencyHandler
    /// null and falls back to the ConcurrencyMode switch.
    /// </summary>
    public DbContextLogic(TContext context, ConcurrencyHandler<TContext> concurrencyHandler)
    {
      Logger = HostServiceProvider.GetHostServiceProvider()?.GetService<ILoggerFactory>()?.CreateLogger("PlatformDbContext");
      SaveChangesInterceptorFactory = HostServiceProvider.GetHostServiceProvider()?.GetService<ISaveChangesInterceptorFactory<TContext>>();
      ExceptionProcessors = HostServiceProvider.GetHostServiceProvider()?.GetServices<IDbContextExceptionProcessor>() ?? Array.Empty<IDbContextExceptionProcessor>();
      ConcurrencyHandler = concurrencyHandler;
      Context = context;
    }

    /// <summary>
    /// -1 means no save is running on this instance; during a save it counts concurrency retries
    /// from 0 upward.
    /// </summary>
    private int SaveCount = -1;
    public int SaveChanges(bool acceptAllChangesOnSuccess)
    {
      // A call made while a save is already running here, for example from an interceptor hook,
      // returns -1 at once and saves nothing.
      if (SaveCount != -1) return -1;
      SaveCount = 0;
      var interceptors = SaveChangesInterceptorFactory?.CreateInterceptors(Context) ?? Array.Empty<ISaveChangesInterceptor<TContext>>();
      try
      {
        using var duration = new DurationGuard(TimeSpan.FromSeconds(3), Logger);
        OnSavingChanges(interceptors);

        while (true)
        {
          try
          {
            // Passing false keeps entries in their Added, Modified and Deleted states, so a
            // conflict can be resolved and retried, and OnSavedChanges still sees what was
            // written.
            var result = Context.SaveChanges(false);
            OnSavedChanges(interceptors);
            // Runs after OnSavedChanges, so an exception from a saved hook leaves changes
            // unaccepted even though the database call has already returned.
            if (acceptAllChangesOnSuccess) Context.ChangeTracker.AcceptAllChanges();
            OnAcceptedChanges(interceptors);
            return result;
          }
          catch (DbUpdateConcurrencyException exception)
          {
            // A conflict that is not retried is rethrown and skips the exception processors below,
            // because the filter excludes DbUpdateConcurrencyException.
            if (!ShouldRetry(exception)) throw;
          }
        }
      }
      catch (DbUpdateException exception) when (!(exception is DbUpdateConcurrencyException))
      {
        // Every processor sees the exception in order before the bare throw rethrows it with its
        // stack intact; a processor that throws replaces it instead.
        foreach(var processor in ExceptionProcessors)
        {
          processor.ProcessException(exception);
        }
        throw;
      }
      finally
      {
        OnDisposeInterceptors(interceptors);
        // Reset in finally so the instance can save again after success, failure or a rejected
        // conflict.
        SaveCount = -1;
      }
    }

    public async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
      if (SaveCount != -1) return -1;
      SaveCount = 0;
      var interceptors = SaveChangesInterceptorFactory?.CreateInterceptors(Context) ?? Array.Empty<ISaveChangesInterceptor<TContext>>();
      try
      {
        using var duration = new DurationGuard(TimeSpan.FromSeconds(3), Logger);
        await OnSavingChangesAsync(interceptors, cancellationToken);

        while (true)
        {
          try
          {
            var result = await Context.SaveChangesAsync(false, cancellationToken);
            await OnSavedChangesAsync(interceptors, cancellationToken);
            if (acceptAllChangesOnSuccess) Context.ChangeTracker.AcceptAllChanges();
            await OnAcceptedChangesAsync(interceptors, cancellationToken);
            return result;
          }
          catch (DbUpdateConcurrencyException exception)
          {
            if (!(await ShouldRetryAsync(exception, cancellationToken))) throw;
          }
        }
      }
      catch (DbUpdateException exception) when (!(exception is DbUpdateConcurrencyException))
      {
        foreach (var processor in ExceptionProcessors)
        {
          processor.ProcessException(exception);
        }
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
      // The counter starts at 0 per save, so failures 1 to 100 may retry and the 101st returns
      // false; at most 100 retries follow the first attempt.
      if (++SaveCount > 100) return false;

      // A supplied handler takes precedence over ConcurrencyMode entirely; the handler alone
      // decides whether to retry.
      if (AsyncConcurrencyHandler != null)
      {
        return await AsyncConcurrencyHandler(Context, ex, cancellationToken);
      }

      switch (ConcurrencyMode)
      {
        case ConcurrencyMode.DatabaseWins: return await ResolveDatabaseWinsAsync(ex, false, cancellationToken);
        case ConcurrencyMode.DeleteWinsThenDatabaseWins: return await ResolveDatabaseWinsAsync(ex, true, cancellationToken);
        case ConcurrencyMode.UpdateWins: return await ResolveUpdateWinsAsync(ex, false, cancellationToken);
        case ConcurrencyMode.DeleteWinsThenUpdateWins: return await ResolveUpdateWinsAsync(ex, true, cancellationToken);
      }
      // Fail, or any mode not listed above, ends here and the conflict is rethrown.
      return false;
    }

    private bool ShouldRetry(DbUpdateConcurrencyException ex)
    {
      if (++SaveCount > 100) return false;

      if (ConcurrencyHandler != null)
      {
        return ConcurrencyHandler(Context, ex);
      }

      switch (ConcurrencyMode)
      {
        case ConcurrencyMode.DatabaseWins: return ResolveDatabaseWins(ex, false);
        case ConcurrencyMode.DeleteWinsThenDatabaseWins: return ResolveDatabaseWins(ex, true);
        case ConcurrencyMode.UpdateWins: return ResolveUpdateWins(ex, false);
        case ConcurrencyMode.DeleteWinsThenUpdateWins: return ResolveUpdateWins(ex, true);
      }
      return false;
    }

    private async Task<bool> ResolveDatabaseWinsAsync(DbUpdateConcurrencyException ex, bool deleteWins, CancellationToken cancellationToken)
    {
      Logger?.Warning(ex, $"Handling concurrency error with {ConcurrencyMode}");
      // ToArray copies the entries first, because setting an entry to Detached changes the tracker
      // while the loop runs.
      foreach (var entry in ex.Entries.ToArray())
      {
        switch (entry.State)
        {
          case EntityState.Deleted:
            var databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);
            // A null result means the row no longer exists, so detaching the entry drops a delete
            // that has nothing left to remove.
            if (databaseValues == null)
            {
              entry.State = EntityState.Detached;
            }
            else if (deleteWins)
            {
              // Matching the original values to the current row lets the retried DELETE pass its
              // concurrency check, so the delete still happens.
              entry.OriginalValues.SetValues(databaseValues);
            }
            else
            {
              // Without deleteWins the delete is abandoned: both value sets take the database row
              // and the entity becomes Unchanged, so the retry sends nothing for it.
              entry.OriginalValues.SetValues(databaseValues);
              entry.CurrentValues.SetValues(databaseValues);
              entry.State = EntityState.Unchanged;
            }
            break;
          case EntityState.Modified:
            // Reload discards the local edits and takes the database values, so the database
            // version survives.
            await entry.ReloadAsync(cancellationToken);
            break;
          case EntityState.Added:
            // Returning mid-loop leaves entries handled earlier already changed; the caller then
            // rethrows without another try.
            return false;
        }
      }
      return true;
    }

    private bool ResolveDatabaseWins(DbUpdateConcurrencyException ex, bool deleteWins)
    {
      Logger?.Warning(ex, $"Handling concurrency error with {ConcurrencyMode}");
      // Synchronous twin of ResolveDatabaseWinsAsync with the same per-state rules, using
      // GetDatabaseValues and Reload instead of their async forms.
      foreach (var entry in ex.Entries.ToArray())
      {
        switch (entry.State)
        {
          case EntityState.Deleted:
            var databaseValues = entry.GetDatabaseValues();
            if (databaseValues == null)
            {
              entry.State = EntityState.Detached;
            }
            else if (deleteWins)
            {
              entry.OriginalValues.SetValues(databaseValues);
            }
            else
            {
              entry.OriginalValues.SetValues(databaseValues);
              entry.CurrentValues.SetValues(databaseValues);
              entry.State = EntityState.Unchanged;
            }
            break;
          case EntityState.Modified:
            entry.Reload();
            break;
          case EntityState.Added:
            return false;
        }
      }
      return true;
    }

    private async Task<bool> ResolveUpdateWinsAsync(DbUpdateConcurrencyException ex, bool deleteWins, CancellationToken cancellationToken)
    {
      Logger?.Warning(ex, $"Handling concurrency error with {ConcurrencyMode}");
      foreach (var entry in ex.Entries.ToArray())
      {
        switch (entry.State)
        {
          case EntityState.Modified:
          case EntityState.Deleted:
            var databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);
            // Only OriginalValues are replaced, so the retry keeps the local current values and
            // its concurrency check now matches the stored row, letting the local update or delete
            // overwrite it.
            if (databaseValues != null)
            {
              entry.OriginalValues.SetValues(databaseValues);
            }
            else
            {
              // A modified or deleted row that vanished can only be dropped when deleteWins is
              // set; otherwise the conflict cannot be resolved and is rethrown.
              if (deleteWins) entry.State = EntityState.Detached;
              else return false;
            }
            break;
          case EntityState.Added:
            return false;
        }
      }
      return true;
    }

    private bool ResolveUpdateWins(DbUpdateConcurrencyException ex, bool deleteWins)
    {
      Logger?.Warning(ex, $"Handling concurrency error with {ConcurrencyMode}");
      // Synchronous twin of ResolveUpdateWinsAsync with the same per-state rules, using
      // GetDatabaseValues.
      foreach (var entry in ex.Entries.ToArray())
      {
        switch (entry.State)
        {
          case EntityState.Modified:
          case EntityState.Deleted:
            var databaseValues = entry.GetDatabaseValues();
            if (databaseValues != null)
            {
              entry.OriginalValues.SetValues(databaseValues);
            }
            else
            {
              if (deleteWins) entry.State = EntityState.Detached;
              else return false;
            }
            break;
          case EntityState.Added:
            return false;
        }
      }
      return true;
    }

    private async Task OnSavingChangesAsync(ISaveChangesInterceptor<TContext>[] interceptors, CancellationToken cancellationToken)
    {
      var runcount = 0;
      // Holds interceptors that have reported a change in an earlier pass; on later passes they
      // are called with nested set to true.
      var changes = new HashSet<ISaveChangesInterceptor<TContext>>();
      bool changed;
      do

      {
        // This check sits outside the per-interceptor try, so it is not wrapped in
        // DbUpdateBusinessLogicException and reaches the caller as a plain Exception.
        if (++runcount > 1000) throw new Exception("Infinite Loop Detected");

        changed = false;

        foreach (var interceptor in interceptors)
        {
          try
          {
            using var duration = new DurationGuard(TimeSpan.FromSeconds(3), Logger, "OnSavingChangesAsync");
            var nested = changes.Contains(interceptor);
            // A true result means the interceptor changed something, which forces another pass so
            // every interceptor sees it. With interceptors A and B, if A returns true in pass 1,
            // pass 2 calls A with nested true; when both then return false, the loop ends.
            if (await interceptor.OnSavingChangesAsync(nested, cancellationToken))
            {
              if (!nested) changes.Add(interceptor);
              changed = true;
            }
          }
          catch (Exception ex)
          {
            var message = "Error before save changes async in interceptor " + interceptor.Name;
            Logger.Error(ex, message);
            // Any failure, cancellation included, is logged and rethrown wrapped with the
            // interceptor's Name, so the caller can tell which interceptor failed.
            throw new DbUpdateBusinessLogicException(message, interceptor.Name, ex);
          }
        }
      } while (changed && interceptors.Length != 1);
    }

    private async Task OnSavedChangesAsync(ISaveChangesInterceptor<TContext>[] interceptors, CancellationToken cancellationToken)
    {
      foreach (var interceptor in interceptors)
      {
        try
        {
          // Each interceptor is awaited in turn, so a later one runs only after the earlier ones
          // succeed; the first failure stops the rest.
          await interceptor.OnSavedChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
          var message = "Error after save changes async in interceptor " + interceptor.Name;
          Logger.Error(ex, message);
          throw new DbUpdateBusinessLogicException(message, interceptor.Name, ex);
        }
      }
    }

    private async Task OnAcceptedChangesAsync(ISaveChangesInterceptor<TContext>[] interceptors, CancellationToken cancellationToken)
    {
      foreach (var interceptor in interceptors)
      {
        try
        {
          // Called whether or not changes were accepted, since SaveChangesAsync invokes this after
          // the optional AcceptAllChanges.
          await interceptor.OnAcceptedChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
          var message = "Error after accept changes async in interceptor " + interceptor.Name;
          Logger.Error(ex, message);
          throw new DbUpdateBusinessLogicException(message, interceptor.Name, ex);
        }
      }
    }

    private async Task OnDisposeInterceptorsAsync(ISaveChangesInterceptor<TContext>[] interceptors)
    {
    }

    /// <summary>
    /// Synchronous twin of OnSavingChangesAsync with the same pass loop, nested flag and 1000-pass
    /// cap.
    /// </summary>
    private void OnSavingChanges(ISaveChangesInterceptor<TContext>[] interceptors)
    {
      var runcount = 0;
      var changes = new HashSet<ISaveChangesInterceptor<TContext>>();
      bool changed;
      do
      {
        if (++runcount > 1000) throw new Exception("Infinite Loop Detected");
        changed = false;

        foreach (var interceptor in interceptors)
        {
          try
          {
            using (new DurationGuard(TimeSpan.FromSeconds(3), Logger, "OnSavingChanges"))
            {
              var nested = changes.Contains(interceptor);
              if (interceptor.OnSavingChanges(nested))
              {
                if (!nested) changes.Add(interceptor);
                changed = true;
              }
            }
          }
          catch (Exception ex)
          {
            var message = "Error before save changes in interceptor " + interceptor.Name;
            Logger.Error(ex, message);
            throw new DbUpdateBusinessLogicException(message, interceptor.Name, ex);
          }
        }
      } while (changed && interceptors.Length != 1);
    }

    /// <summary>
    /// Runs after the database call returns and before AcceptAllChanges, so entry states still show
    /// what was written.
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
          throw new DbUpdateBusinessLogicException(message, interceptor.Name, ex);
        }
      }
    }

    /// <summary>
    /// Runs last in a successful SaveChanges, after AcceptAllChanges if that was requested.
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
          throw new DbUpdateBusinessLogicException(message, interceptor.Name, ex);
        }
      }
    }

    private void OnDisposeInterceptors(ISaveChangesInterceptor<TContext>[] interceptors)
    {
    }
  }
}
