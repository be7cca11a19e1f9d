using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Platform.DependencyInjection;
using Platform.EntityFramework.Models;

namespace Platform.EntityFramework;

/// <summary>
/// Represents the save changes intercepter base class.
/// </summary>
/// <typeparam name="TContext">The db context type.</typeparam>
/// <seealso cref="ISaveChangesInterceptor{TContext}"/>
[Transient(typeof(ISaveChangesInterceptor<>))]
public abstract class SaveChangesInterceptorBase<TContext> : ISaveChangesInterceptor<TContext>
    where TContext : DbContext
{
    /// <inheritdoc/>
    public virtual string Name => GetType().Name;
    /// <inheritdoc/>
    public virtual string[] Dependencies => [];

    /// <summary>
    /// Gets the data context.
    /// </summary>
    protected TContext DataContext { get; set; } = null!;

    /// <summary>
    /// Gets the start time.
    /// </summary>
    protected DateTimeOffset StartDateTime { get; private set; }
    /// <summary>
    /// Gets the start offset.
    /// </summary>
    protected TimeSpan StartOffset { get; private set; }
    /// <summary>
    /// Gets the changed entity entries.
    /// </summary>
    protected IList<ChangedEntityEntry> SaveChangesChangedEntityEntries { get; private set; } = null!;

    /// <summary>
    /// Gets the properties.
    /// </summary>
    protected Dictionary<object, object?> Properties { get; } = [];

    bool ISaveChangesInterceptor.Initialize(DbContext context)
    {
        // A context of another type leaves DataContext null, which makes IsValid false. This
        // interceptor is then treated as not applying to that context.
        DataContext = context as TContext ?? default!;
        return IsValid;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is valid.
    /// </summary>
    protected virtual bool IsValid => DataContext != null;

    Dictionary<object, object?> ISaveChangesInterceptor.Properties => Properties;

    void ISaveChangesInterceptor.OnInitialize(DateTimeOffset now, TimeSpan stopwatch)
    {
        StartDateTime = now;
        StartOffset = stopwatch;
        OnInitialize();
    }

    async Task ISaveChangesInterceptor.OnInitializeAsync(DateTimeOffset now, TimeSpan stopwatch, CancellationToken cancellationToken)
    {
        StartDateTime = now;
        StartOffset = stopwatch;
        await OnInitializeAsync(cancellationToken);
    }

    /// <summary>
    /// Raises the initialize event.
    /// </summary>
    protected virtual void OnInitialize()
    {
    }

    /// <summary>
    /// Raises the asynchronous initialize event.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    protected virtual Task OnInitializeAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    bool ISaveChangesInterceptor.OnSavingChanges(bool nested)
    {
        return OnSavingChanges(nested);
    }

    Task<bool> ISaveChangesInterceptor.OnSavingChangesAsync(bool nested, CancellationToken cancellationToken)
    {
        return OnSavingChangesAsync(nested, cancellationToken);
    }

    void ISaveChangesInterceptor.OnSavedChanges()
    {
        // This relies on IsValid having been checked. When the context did not match, DataContext
        // is null and this line throws.
        SaveChangesChangedEntityEntries = DataContext.ChangeTracker.Changes().Select(e => new ChangedEntityEntry(e.State, e.Entity)).ToList();
        OnSavedChanges();
    }

    async Task ISaveChangesInterceptor.OnSavedChangesAsync(CancellationToken cancellationToken)
    {
        // The same pre-hook snapshot and the same null-context risk apply as in the synchronous
        // path.
        SaveChangesChangedEntityEntries = DataContext.ChangeTracker.Changes().Select(e => new ChangedEntityEntry(e.State, e.Entity)).ToList();
        await OnSavedChangesAsync(cancellationToken);
    }

    void ISaveChangesInterceptor.OnAcceptedChanges()
    {
        OnAcceptedChanges();
    }

    Task ISaveChangesInterceptor.OnAcceptedChangesAsync(CancellationToken cancellationToken)
    {
        return OnAcceptedChangesAsync(cancellationToken);
    }

    void ISaveChangesInterceptor.OnSaveChangesFailed(Exception exception)
    {
        OnSaveChangesFailed(exception);
    }

    Task ISaveChangesInterceptor.OnSaveChangesFailedAsync(Exception exception, CancellationToken cancellationToken)
    {
        return OnSaveChangesFailedAsync(exception, cancellationToken);
    }

    /// <summary>
    /// Raises the saving changes event.
    /// </summary>
    /// <param name="nested">if set to <c>true</c> [nested].</param>
    /// <returns></returns>
    protected virtual bool OnSavingChanges(bool nested)
    {
        // The default result is false, the same as in the untyped base.
        return false;
    }

    /// <summary>
    /// Raises the asynchronous saving changes event.
    /// </summary>
    /// <param name="nested">if set to <c>true</c> [nested].</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    protected virtual Task<bool> OnSavingChangesAsync(bool nested, CancellationToken cancellationToken)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Raises the saved changes event.
    /// </summary>
    protected virtual void OnSavedChanges()
    {
    }

    /// <summary>
    /// Raises the asynchronous saved changes event.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    protected virtual Task OnSavedChangesAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Raises the accepted changes event.
    /// </summary>
    protected virtual void OnAcceptedChanges()
    {
    }

    /// <summary>
    /// Raises the asynchronous accepted changes event.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    protected virtual Task OnAcceptedChangesAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Raises the save changes failed event.
    /// </summary>
    /// <param name="exception">The exception.</param>
    protected virtual void OnSaveChangesFailed(Exception exception)
    {
    }

    /// <summary>
    /// Raises the asynchronous save changes failed event.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    protected virtual Task OnSaveChangesFailedAsync(Exception exception, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
