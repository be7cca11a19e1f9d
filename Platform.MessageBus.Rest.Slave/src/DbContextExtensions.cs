/*
 * Bridges runtime entity types to EF Core's generic APIs so message-bus handlers can read tables
 * and tracked changes for types known only at run time. Each public method that takes a Type looks
 * up a closed generic private method through reflection, caches it per type in a static dictionary
 * under a lock, and invokes it. Filters are string predicates applied through the Platform.Linq
 * Where overload; an empty filter or "*" means no filtering. For tracked changes, "none" means
 * nothing matches. Results are appended to a caller-owned list rather than returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Platform.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Platform.MessageBus.Rest;
public static class DbContextExtensions
{
    /// <summary>
    /// Returns a deferred sequence, so the tracker is read only when the caller enumerates it, not
    /// when this method is called.
    /// </summary>
    public static IEnumerable<MessageBusRestChangeItem> GetMessageBusRestChangeItems(this DbContext context)
    {
        return context.ChangeTracker.Entries().Where(change =>
        {
            // Unchanged and Detached entries are dropped here, so the conversion below never
            // reaches its throwing branch from this method.
            return change.State != EntityState.Unchanged && change.State != EntityState.Detached;
        }).Select<EntityEntry, MessageBusRestChangeItem>(change =>
        {
            return new()
            {
                State = ToMessageBusEntityState(change.State),
                Entity = change.Entity,
            };
        });
    }
    /// <summary>
    /// Only Added, Modified and Deleted have a bus equivalent; any other state throws, so callers
    /// must filter first.
    /// </summary>
    public static MessageBusEntityState ToMessageBusEntityState(this EntityState state)
    {
        return state switch
        {
            EntityState.Added => MessageBusEntityState.Added,
            EntityState.Modified => MessageBusEntityState.Modified,
            EntityState.Deleted => MessageBusEntityState.Deleted,
            _ => throw new ApplicationException("Invalid Entity State"),
        };
    }
    /// <summary>
    /// Caches closed generic methods per entity type so reflection lookup happens once per type;
    /// the lock guards the non-thread-safe Dictionary.
    /// </summary>
    static Dictionary<Type, System.Reflection.MethodInfo> GetEntitiesMethods = new Dictionary<Type, System.Reflection.MethodInfo>();
    static System.Reflection.MethodInfo GetEntitiesMethod(Type type)
    {
        lock (GetEntitiesMethods)
        {
            if (GetEntitiesMethods.TryGetValue(type, out System.Reflection.MethodInfo result)) return result;
            return GetEntitiesMethods[type] = typeof(DbContextExtensions)
                .GetMethod("GetEntitiesAsync", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .MakeGenericMethod(type);
        }
    }
    /// <summary>
    /// Set&lt;T&gt; needs a compile-time type, so the private generic overload is reached by
    /// reflection; the result is the Task it returns.
    /// </summary>
    public static Task GetEntitiesAsync(this DbContext context, Type type, string filter, List<object> items, CancellationToken cancellationToken)
    {
        return GetEntitiesMethod(type).Invoke(null, new object[] { context, filter, items, cancellationToken }) as Task;
    }
    private static async Task GetEntitiesAsync<T>(DbContext context, string filter, List<object> items, CancellationToken cancellationToken) where T : class
    {
        var query = context.Set<T>().AsQueryable();
        if (!string.IsNullOrEmpty(filter)&&filter!="*") query = query.Where(filter);
        // Rows are added to the shared list as they stream in; the list is not cleared, so
        // repeated calls accumulate.
        await foreach (var item in query.AsAsyncEnumerable().WithCancellation(cancellationToken)) items.Add(item);
    }

    static Dictionary<Type, System.Reflection.MethodInfo> GetChangesMethods = new Dictionary<Type, System.Reflection.MethodInfo>();
    static System.Reflection.MethodInfo GetChangesMethod(Type type)
    {
        lock (GetChangesMethods)
        {
            if (GetChangesMethods.TryGetValue(type, out System.Reflection.MethodInfo result)) return result;
            return GetChangesMethods[type] = typeof(DbContextExtensions)
                .GetMethod("GetChanges",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic)
                .MakeGenericMethod(type);
        }
    }
    public static void GetChanges(this ChangeTracker tracker, Type type, string filter, List<object> items)
    {
        GetChangesMethod(type).Invoke(null, new object[] { tracker, filter, items });
    }
    /// <summary>
    /// Entries&lt;T&gt; limits the scan to tracked entities of this type; AsQueryable lets the same
    /// string filter run in memory over the changed objects.
    /// </summary>
    private static void GetChanges<T>(ChangeTracker tracker, string filter, List<object> items) where T : class
    {
        // "none" yields nothing, while an empty filter or "*" yields every added, modified or
        // deleted entity.
        if (filter == "none") return;
        var query = tracker.Entries<T>().Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || e.State == EntityState.Modified).Select(e => e.Entity).AsQueryable();
        if (!string.IsNullOrEmpty(filter) && filter != "*") query = query.Where(filter);
        foreach (var item in query) items.Add(item);
    }
    static Dictionary<Type, System.Reflection.MethodInfo> HasChangesMethods = new Dictionary<Type, System.Reflection.MethodInfo>();
    static System.Reflection.MethodInfo HasChangesMethod(Type type)
    {
        lock (GetChangesMethods)
        {
            if (HasChangesMethods.TryGetValue(type, out System.Reflection.MethodInfo result)) return result;
            return HasChangesMethods[type] = typeof(DbContextExtensions)
                .GetMethod("HasChanges", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .MakeGenericMethod(type);
        }
    }
    public static bool HasChanges(this ChangeTracker tracker, Type type, string filter)
    {
        return (bool)HasChangesMethod(type).Invoke(null, new object[] { tracker, filter });
    }
    /// <summary>
    /// Same selection as GetChanges, but stops at the first match instead of collecting, e.g.
    /// filter "none" returns false without touching the tracker.
    /// </summary>
    private static bool HasChanges<T>(ChangeTracker tracker, string filter) where T : class
    {
        if (filter == "none") return false;
        var query = tracker.Entries<T>().Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || e.State == EntityState.Modified).Select(e => e.Entity).AsQueryable();
        if (!string.IsNullOrEmpty(filter) && filter != "*") query = query.Where(filter);
        return query.Any();
    }
}
