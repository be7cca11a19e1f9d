using Microsoft.EntityFrameworkCore;


namespace Platform.EntityFramework;


/// <summary>Optional interface to build an Entity Framework Save Changes Interceptor.</summary>
public interface ISaveChangesInterceptor
{
    /// <summary><c>Initialize()</c> is called when the <c>Save Changes</c> interceptor is initialized within a <c>DbContext</c>.</summary>
    /// <param name="context"><c>DbContext</c> which is being saved.</param>
    /// <returns>If <c>false</c> this interceptor will be disabled and not used by the <c>DbContext</c>.</returns>
    bool Initialize(DbContext context);

    /// <summary><c>OnInitialize()</c> is called when the interceptor becomes active.</summary>
    void OnInitialize(DateTimeOffset now, TimeSpan stopwatch);
    
    /// <summary><c>OnInitialize()</c> is called when the interceptor becomes active.</summary>
    Task OnInitializeAsync(DateTimeOffset now, TimeSpan stopwatch, CancellationToken cancellationToken);

    /// <summary><c>Name()</c> gets the name of the interceptor for diagnostics.</summary>
    string Name => GetType().Name;

    /// <summary><c>Dependencies</c> gets a list of Interceptors that this interceptor depends on.</summary>
    string[] Dependencies => Array.Empty<string>();

    /// <summary><c>Properties</c> is called to get a collection of properties to be shared across calls to SaveChanges and SaveChangesAsync methods for this save changes operation.</summary>
    Dictionary<object, object> Properties => default;

    /// <summary><c>OnSavingChanges()</c> is called when SaveChanges is called, but before changes are detected.</summary>
    /// <param name="nested">If <c>true</c> then the SaveChanges operation is called nested within another SaveChanges call.</param>
    bool OnSavingChanges(bool nested) { return false; }
    
    /// <summary><c>OnSavingChanges()</c> is called when SaveChanges is called, but before changes are detected.</summary>
    /// <param name="nested">If <c>true</c> then the SaveChanges operation is called nested within another SaveChanges call.</param>
    Task<bool> OnSavingChangesAsync(bool nested, CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary><c>OnSavedChanges()</c> is called when SaveChanges is called and after the changes have been committed to the database.</summary>
    void OnSavedChanges() {}

    /// <summary><c>OnSavedChanges()</c> is called when SaveChanges is called and after the changes have been committed to the database.</summary>
    Task OnSavedChangesAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Accepted-changes hooks default to doing nothing, so an interceptor only overrides the stages
    /// it cares about.
    /// </summary>
    void OnAcceptedChanges() {}
    Task OnAcceptedChangesAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Failure hooks receive the exception that ended the save; the defaults ignore it, so
    /// implementing them is optional.
    /// </summary>
    void OnSaveChangesFailed(Exception exception) {}
    Task OnSaveChangesFailedAsync(Exception exception, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>A save changes interceptor that applies to the <typeparamref name="TContext"/> context only.</summary>
public interface ISaveChangesInterceptor<TContext> : ISaveChangesInterceptor
    where TContext : DbContext
{
}
