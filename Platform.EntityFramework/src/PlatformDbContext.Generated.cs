/*
 * Adds three things on top of an Entity Framework Core context: model configuration applied in
 * priority order, optional removal of concurrency tokens, and a save pipeline that wraps every
 * save with interceptor callbacks. The constructor takes model configurations and an interceptor
 * factory from the context's service provider, and reads the platform options from the context
 * options. The interceptor array is built on the first save and reused after that. Each save
 * initializes the interceptors, repeats saving passes until they settle, and writes without
 * accepting changes. It then runs the saved and accepted callbacks, retrying concurrency conflicts
 * while the options' concurrency service allows it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Services;
using Platform.Signals;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.DependencyInjection;
using Platform.EntityFramework.Options;
using Platform.EntityFramework.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.CodeDom.Compiler;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace Platform.EntityFramework;

[GenerateService<ILogger>]
[GenerateService<IBulkLogger>(isOptional: true)]
[GenerateService<ILoggerFactory>]
[GenerateService<ITimestampService>]
[GenerateService<IStopwatchService>]
public abstract partial class PlatformDbContext<TContext, TOptions> : DbContext, IPlatformDbContext
    where TContext : PlatformDbContext<TContext, TOptions>
    where TOptions : DbOptions, new()
{
#pragma warning disable IDE1006 // Naming Styles
    /// <summary>
    /// Null when there is no service provider; materialized with ToList in the constructor, so
    /// registrations are enumerated only once per context instance.
    /// </summary>
    private readonly IEnumerable<IDbModelBuilderConfiguration<TContext>>? Configurations;
    private readonly ISaveChangesInterceptorFactory<TContext>? SaveChangesInterceptorFactory;
    /// <summary>
    /// Stays null until the first save fills it, and is then reused by every later save on this
    /// instance.
    /// </summary>
    private ISaveChangesInterceptor[] SaveChangesInterceptors = null!;

    public TOptions PlatformOptions { get; }
    /// <summary>
    /// Exposes the typed options through the interface as their DbOptions base.
    /// </summary>
    DbOptions IPlatformDbContext.PlatformOptions => PlatformOptions;

    public PlatformDbContext(DbContextOptions options)
        : base(options)
    {
        Configurations = ServiceProvider?.GetServices<IDbModelBuilderConfiguration<TContext>>().ToList();
        SaveChangesInterceptorFactory = ServiceProvider?.GetService<ISaveChangesInterceptorFactory<TContext>>();
        // Casting null yields null, so PlatformOptions is null when the options carry no
        // PlatformDbOptionsExtension; this is why later members reach it through ?. even though
        // its type is non-nullable. An Options value of another type throws InvalidCastException
        // here.
        PlatformOptions = (TOptions)options.GetExtension<Services.PlatformDbOptionsExtension>()?.Options!;
    }

    /// <summary>
    /// Reports true when there are no platform options, so callers treat every migration as
    /// present.
    /// </summary>
    public bool HasMigration(DateTime minimum, DateTime? maximum = default)
        => PlatformOptions?.HasMigration(minimum, maximum) ?? true;

    public bool HasMigration(string minimum, string? maximum = default) => 
        PlatformOptions?.HasMigration(minimum, maximum) ?? true;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        if (Configurations != null)
        {
            // OrderBy sorts ascending and is stable, so priority 1 runs before 5, and entries with
            // equal priority keep their registration order.
            foreach (var configuration in Configurations.OrderBy(c => c.Priority))
            {
                configuration.Configure(modelBuilder, this as TContext);
            }
        }

        // Runs after the configurations so that it overrides any concurrency token they set; when
        // options are null the comparison is false and tokens are left as configured.
        if (PlatformOptions?.ConcurrencyMode == ConcurrencyMode.None)
        {
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties())
                {
                    property.IsConcurrencyToken = false;
                }
            }
        }
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Called once per save call, before the interceptors run, not once per retry.
        PlatformOptions?.ConcurrencyProcessingService?.StartSaving();
        // With no factory the array is empty, and every interceptor stage then becomes a no-op.
        SaveChangesInterceptors ??= SaveChangesInterceptorFactory?.CreateInterceptors(this) ?? [];

        // Declared with using var, so it lives until the method exits and covers the interceptor
        // passes, every retry and the failure callbacks.
        using var guard = new DurationGuard(TimeSpan.FromSeconds(3), Logger);

        // Runs only once; a retry after a concurrency conflict repeats just the database write,
        // not these passes.
        await OnSavingChangesAsync(SaveChangesInterceptors, cancellationToken);
        DbUpdateConcurrencyException? ex = default;

        while (true)
        {
            try
            {
                // Passes false so the change tracker still holds the saved entries' states while
                // the saved-changes interceptors run; acceptance happens below, only when the
                // caller asked for it.
                var result = await base.SaveChangesAsync(false, cancellationToken);
                await OnSavedChangesAsync(SaveChangesInterceptors, cancellationToken);

                if (acceptAllChangesOnSuccess)
                {
                    ChangeTracker.AcceptAllChanges();
                }

                await OnAcceptedChangesAsync(SaveChangesInterceptors, cancellationToken);
                return result;
            }
            catch (DbUpdateConcurrencyException e)
            {
                ex = e;

                // With no concurrency service the first conflict ends the loop; otherwise the
                // service decides whether to try the write again.
                if (PlatformOptions?.ConcurrencyProcessingService == null || await PlatformOptions.ConcurrencyProcessingService.ShouldRetryAsync(ex, cancellationToken) == false)
                {
                    break;
                }
            }
            catch (DbUpdateException e)
            {
                PlatformOptions?.ExceptionProcessingService?.ProcessException(e);
                throw new PlatformDbContextSaveChangesException(e);
            }
        }

        // ex is always set here, because the loop is left only through the break inside the
        // concurrency handler.
        await OnSaveChangesFailedAsync(SaveChangesInterceptors, ex!, cancellationToken);
        throw new PlatformDbContextConcurrencyException(ex!);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        PlatformOptions?.ConcurrencyProcessingService?.StartSaving();
        SaveChangesInterceptors ??= SaveChangesInterceptorFactory?.CreateInterceptors(this) ?? [];

        using var guard = new DurationGuard(TimeSpan.FromSeconds(3), Logger);

        OnSavingChanges(SaveChangesInterceptors);

        while (true)
        {
            try
            {
                var result = base.SaveChanges(false);
                OnSavedChanges(SaveChangesInterceptors);

                if (acceptAllChangesOnSuccess)
                {
                    ChangeTracker.AcceptAllChanges();
                }

                OnAcceptedChanges(SaveChangesInterceptors);
                return result;
            }
            catch (DbUpdateConcurrencyException e)
            {
                // Mirrors the async path: continue repeats only the write, and a refused retry
                // notifies interceptors before the wrapped exception is thrown.
                if (PlatformOptions?.ConcurrencyProcessingService != null && PlatformOptions.ConcurrencyProcessingService.ShouldRetry(e))
                {
                    continue;
                }

                OnSaveChangesFailed(SaveChangesInterceptors, e);
                throw new PlatformDbContextConcurrencyException(e);
            }
            catch (DbUpdateException e)
            {
                PlatformOptions?.ExceptionProcessingService?.ProcessException(e);
                throw new PlatformDbContextSaveChangesException(e);
            }
        }
    }

    /// <summary>
    /// Gives every interceptor the same timestamp and stopwatch value, then runs saving passes over
    /// all of them in order until a pass reports no changes. The first time an interceptor reports
    /// a change it enters the set, and later calls pass nested as true. Example: with A and B, pass
    /// 1 has A report a change. Pass 2 calls A nested and B not nested, and stops if neither
    /// reports one.
    /// </summary>
    private async Task OnSavingChangesAsync(ISaveChangesInterceptor[] interceptors, CancellationToken cancellationToken)
    {
        int runCount = 0;
        var changes = new HashSet<ISaveChangesInterceptor>();

        var stopwatch = StopwatchService?.Elapsed ?? TimeSpan.Zero;
        var timestamp = TimestampService?.GetNextTimestamp() ?? DateTimeOffset.UtcNow;

        foreach (var interceptor in interceptors)
        {
            await interceptor.OnInitializeAsync(timestamp, stopwatch, cancellationToken);
        }

        bool changed;

        do
        {
            // Caps the work at 1000 passes; the 1001st throws.
            if (++runCount > 1000)
            {
                throw new Exception("Infinite Loop Detected");
            }

            if (runCount > 1)
            {
                BulkLogger?.Debug($"Saving changes async running interceptors again ({runCount})");
            }

            changed = false;

            foreach (var interceptor in interceptors)
            {
                try
                {
                    // Checked before the call, so in the first pass every interceptor gets false.
                    var nested = changes.Contains(interceptor);
                    BulkLogger?.Debug($"Interceptor {interceptor.Name}: Saving changes async starting{(nested ? " nested" : "")}");

                    if (await interceptor.OnSavingChangesAsync(nested, cancellationToken))
                    {
                        if (!nested)
                        {
                            changes.Add(interceptor);
                        }

                        changed = true;
                    }

                    // changed is shared by the whole pass, so the message reflects any interceptor
                    // so far in this pass, not only this one.
                    BulkLogger?.Trace($"Interceptor {interceptor.Name}: Saving changes async finished{(changed ? " and had changes" : "")}");
                }
                catch (Exception ex)
                {
                    // Logged and rethrown, so the remaining interceptors and the database write
                    // are skipped.
                    Logger?.Error(ex, $"Interceptor {interceptor.Name}: Saving changes async failed");
                    throw;
                }
            }
        } while (changed && interceptors.Length != 1);
    }

    private async Task OnSavedChangesAsync(ISaveChangesInterceptor[] interceptors, CancellationToken cancellationToken)
    {
        foreach (var interceptor in interceptors)
        {
            try
            {
                BulkLogger?.Debug($"Interceptor {interceptor.Name}: Saved changes async starting");
                await interceptor.OnSavedChangesAsync(cancellationToken);
                BulkLogger?.Trace($"Interceptor {interceptor.Name}: Saved changes async finished");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Interceptor {interceptor.Name}: Saved changes async failed");
                throw;
            }
        }
    }

    private async Task OnAcceptedChangesAsync(ISaveChangesInterceptor[] interceptors, CancellationToken cancellationToken)
    {
        foreach (var interceptor in interceptors)
        {
            try
            {
                BulkLogger?.Debug($"Interceptor {interceptor.Name}. Accepted changes async starting");
                await interceptor.OnAcceptedChangesAsync(cancellationToken);
                BulkLogger?.Trace($"Interceptor {interceptor.Name}: Accepted changes async finished");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Interceptor {interceptor.Name}: Accepted changes async failed");
                throw;
            }
        }
    }

    /// <summary>
    /// Unlike the other stages, this one logs and swallows each interceptor's exception, so every
    /// interceptor is notified and the concurrency exception is what the caller sees.
    /// </summary>
    private async Task OnSaveChangesFailedAsync(ISaveChangesInterceptor[] interceptors, Exception error, CancellationToken cancellationToken)
    {
        foreach (var interceptor in interceptors)
        {
            try
            {
                BulkLogger?.Debug($"Interceptor {interceptor.Name}: Saved changes async failing");
                await interceptor.OnSaveChangesFailedAsync(error, cancellationToken);
                BulkLogger?.Trace($"Interceptor {interceptor.Name}: Saved changes async failed");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Interceptor {interceptor.Name}: Save async failed");
            }
        }
    }

    /// <summary>
    /// Synchronous twin of OnSavingChangesAsync, with the same shared timestamp, nested flag,
    /// 1000-pass cap and single-interceptor rule.
    /// </summary>
    private void OnSavingChanges(ISaveChangesInterceptor[] interceptors)
    {
        int runCount = 0;
        var changes = new HashSet<ISaveChangesInterceptor>();

        var stopwatch = StopwatchService?.Elapsed ?? TimeSpan.Zero;
        var timestamp = TimestampService?.GetNextTimestamp() ?? DateTimeOffset.UtcNow;

        foreach (var interceptor in interceptors)
        {
            interceptor.OnInitialize(timestamp, stopwatch);
        }

        bool changed;

        do
        {
            if (++runCount > 1000)
            {
                throw new Exception("Infinite Loop Detected");
            }

            if (runCount > 1)
            {
                BulkLogger?.Debug($"Saving changes running interceptors again ({runCount})");
            }

            changed = false;

            foreach (var interceptor in interceptors)
            {
                try
                {
                    var nested = changes.Contains(interceptor);
                    BulkLogger?.Debug($"Interceptor {interceptor.Name}: Saving changes starting{(nested ? " nested" : "")}");

                    if (interceptor.OnSavingChanges(nested))
                    {
                        if (!nested)
                        {
                            changes.Add(interceptor);
                        }

                        changed = true;
                    }

                    BulkLogger?.Debug($"Interceptor {interceptor.Name}: Saving changes finished{(changed ? " and had changes" : "")}");
                }
                catch (Exception ex)
                {
                    Logger?.Error(ex, $"Interceptor {interceptor.Name}: Saving changes failed");
                    throw;
                }
            }
        } while (changed && interceptors.Length != 1);
    }

    /// <summary>
    /// Runs after the write but before changes are accepted; an exception stops the remaining
    /// interceptors and reaches the caller unwrapped.
    /// </summary>
    private void OnSavedChanges(ISaveChangesInterceptor[] interceptors)
    {
        foreach (var interceptor in interceptors)
        {
            try
            {
                BulkLogger?.Debug($"Interceptor {interceptor.Name}: Saved changes starting");
                interceptor.OnSavedChanges();
                BulkLogger?.Trace($"Interceptor {interceptor.Name}: Saved changes finished");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Interceptor {interceptor.Name}: Saved changes failed");
                throw;
            }
        }
    }

    /// <summary>
    /// Runs after the optional AcceptAllChanges, so entry states reflect the caller's
    /// acceptOnSuccess choice.
    /// </summary>
    private void OnAcceptedChanges(ISaveChangesInterceptor[] interceptors)
    {
        foreach (var interceptor in interceptors)
        {
            try
            {
                BulkLogger?.Debug($"Interceptor {interceptor.Name}. Accepted changes starting");
                interceptor.OnAcceptedChanges();
                BulkLogger?.Trace($"Interceptor {interceptor.Name}: Accepted changes finished");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Interceptor {interceptor.Name}: Accepted changes failed");
                throw;
            }
        }
    }

    /// <summary>
    /// Swallows interceptor exceptions after logging, so each interceptor is told of the conflict.
    /// </summary>
    private void OnSaveChangesFailed(ISaveChangesInterceptor[] interceptors, Exception error)
    {
        foreach (var interceptor in interceptors)
        {
            try
            {
                BulkLogger?.Debug($"Interceptor {interceptor.Name}: Saved changes failing");
                interceptor.OnSaveChangesFailed(error);
                BulkLogger?.Trace($"Interceptor {interceptor.Name}: Saved changes failed");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Interceptor {interceptor.Name}: Save failed");
            }
        }
    }
#pragma warning restore IDE1006 // Naming Styles
}

/// <summary>
/// Fixes the options type of the two-argument factory base to DbOptions.
/// </summary>
public abstract class PlatformDbContextFactoryBase<TContext> : PlatformDbContextFactoryBase<TContext, DbOptions> 
    where TContext : PlatformDbContext<TContext>
{
}
