using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Platform.DependencyInjection;
using Platform.EntityFramework.Models;

namespace Platform.EntityFramework;

/// <summary>
/// Represents the save changes intercepter base class.
/// </summary>
/// <seealso cref="SaveChangesInterceptorBase{TContext}" />
/// <seealso cref="ISaveChangesInterceptor"/>
[Transient(typeof(ISaveChangesInterceptor))]
public abstract class SaveChangesInterceptorBase : ISaveChangesInterceptor
{
    /// <inheritdoc/>
    public virtual string Name => GetType().Name;
    /// <inheritdoc/>
    public virtual string[] Dependencies => [];

    /// <summary>
    /// Gets the data context.
    /// </summary>
    protected DbContext DataContext { get; set; } = null!;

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

    /// <summary>
    /// Gets the property.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>The property.</returns>
    protected object? GetProperty(object key)
    {
        // A missing key and a stored null both give null.
        if (!Properties.TryGetValue(key, out var value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Gets the property.
    /// </summary>
    /// <typeparam name="TValue">The value type.</typeparam>
    /// <param name="key">The key.</param>
    /// <returns>The property.</returns>
    protected TValue? GetProperty<TValue>(object key)
    {
        if (!Properties.TryGetValue(key, out var value))
        {
            return default;
        }
        // The direct cast throws InvalidCastException when the stored value is not of type TValue.
        // A missing key gives default.
        return (TValue?)value;
    }

    /// <summary>
    /// Sets the property.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    protected void SetProperty(object key, object? value)
    {
        Properties[key] = value;
    }

    /// <summary>
    /// Initialize only records the context. The returned IsValid result reports whether this
    /// interceptor applies to that context.
    /// </summary>
    bool ISaveChangesInterceptor.Initialize(DbContext context)
    {
        DataContext = context;
        return IsValid;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is valid.
    /// </summary>
    protected virtual bool IsValid => true;

    /// <summary>
    /// The explicit interface member exposes the same dictionary instance as the protected
    /// property, so values set by a subclass are visible to the caller and the other way round.
    /// </summary>
    Dictionary<object, object?> ISaveChangesInterceptor.Properties => Properties;

    /// <summary>
    /// The start values are stored before the hook runs, so OnInitialize can already read
    /// StartDateTime and StartOffset.
    /// </summary>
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
        // The snapshot is taken before OnSavedChanges, while the tracker still holds the pre-save
        // states, assuming Changes() yields the pending entries. It is a copied list, so later
        // tracker updates do not change it.
        SaveChangesChangedEntityEntries = DataContext.ChangeTracker.Changes().Select(e => new ChangedEntityEntry(e.State, e.Entity)).ToList();
        OnSavedChanges();
    }

    async Task ISaveChangesInterceptor.OnSavedChangesAsync(CancellationToken cancellationToken)
    {
        // This is the same snapshot as the synchronous path and must also come before the hook
        // runs.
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
        // The default result is false. What the caller does with that result is decided by the
        // caller.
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
