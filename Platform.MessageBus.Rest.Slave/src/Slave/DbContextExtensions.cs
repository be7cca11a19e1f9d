/*
 * Extension helpers that read entities and pending changes from a DbContext. The entity type is
 * known only at run time, so each public helper finds a private generic method by reflection and
 * closes it over that type. The resulting MethodInfo is cached per type in a static dictionary
 * under a lock, then invoked. Filters are Dynamic LINQ strings, and an empty filter or "*" selects
 * everything.
 */
using System.Linq.Dynamic.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Platform.EntityFramework.Models;
using Platform.DynamicLinq;

namespace Platform.MessageBus.Rest.Slave
{
    public static class DbContextExtensions
    {
        public static IEnumerable<MessageBusRestChangeItem> GetMessageBusRestChangeItems(this DbContext context)
        {
            // Dropping Detached and Unchanged leaves only the three states the mapper below
            // accepts. Where and Select run lazily, when the caller enumerates the result.
            return context
                .ChangeTracker.Entries()
                .Where(change => change.State != EntityState.Detached && change.State != EntityState.Unchanged)
                .Select
                (
                    change => new MessageBusRestChangeItem
                    {
                        State = change.State.ToMessageBusEntityState(),
                        Entity = change.Entity
                    }
                );
        }

        public static MessageBusEntityState ToMessageBusEntityState(this EntityState state)
        {
            switch (state)
            {
                case EntityState.Added: return MessageBusEntityState.Added;
                case EntityState.Deleted: return MessageBusEntityState.Deleted;
                case EntityState.Modified: return MessageBusEntityState.Modified;
            }
            throw new ApplicationException("Invalid Entity State");
        }

        private static Dictionary<Type, MethodInfo> GetEntitiesMethods = new Dictionary<Type, MethodInfo>();

        private static MethodInfo GetEntitiesMethod(Type type)
        {
            lock (GetEntitiesMethods)
            {
                if (!GetEntitiesMethods.TryGetValue(type, out var method))
                {
                    // NonPublic leaves out the public overload with the same name, so GetMethod
                    // finds only the private generic one.
                    GetEntitiesMethods[type] = method = typeof(DbContextExtensions).GetMethod(nameof(GetEntitiesAsync), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(new Type[] { type });
                }
                return method;
            }
        }
        
        public static Task GetEntitiesAsync(this DbContext context, Type type, string filter, List<object> items, CancellationToken cancellationToken)
        {
            // The task completes once every matching entity has been appended to the caller's
            // items list, which is the only output.
            return GetEntitiesMethod(type).Invoke(null, new object[] { context, filter, items, cancellationToken }) as Task;
        }

        private static async Task GetEntitiesAsync<T>(DbContext context, string filter, List<object> items, CancellationToken cancellationToken) where T : class
        {
            var queryable = context.Set<T>().AsQueryable();

            // Any other filter is parsed by Dynamic LINQ and applied to the database query.
            if (!string.IsNullOrEmpty(filter) && filter != "*")
            {
                queryable = queryable.Where(filter);
            }

            // Rows are added to the shared list as they stream in, so if the query fails partway,
            // items still holds the rows read so far.
            await foreach (var entity in queryable.AsAsyncEnumerable().WithCancellation(cancellationToken))
            {
                items.Add(entity);
            }
        }

        private static Dictionary<Type, MethodInfo> GetChangesMethods = new Dictionary<Type, MethodInfo>();

        private static MethodInfo GetChangesMethod(Type type)
        {
            lock (GetChangesMethods)
            {
                if (!GetChangesMethods.TryGetValue(type, out var method))
                {
                    GetChangesMethods[type] = method = typeof(DbContextExtensions).GetMethod(nameof(GetChanges), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(new Type[] { type });
                }
                return method;
            }
        }

        public static IList<ChangedEntityEntry> GetChanges(this IList<ChangedEntityEntry> changes, Type type, string filter)
        {
            // Invoke wraps an exception thrown inside the generic method, such as a filter that
            // fails to parse, in TargetInvocationException.
            return (IList<ChangedEntityEntry>)GetChangesMethod(type).Invoke(null, new object[] { changes, filter });
        }

        private static IList<ChangedEntityEntry> GetChanges<T>(IList<ChangedEntityEntry> changes, string filter) where T : class
        {
            if (filter == "none")
            {
                return new List<ChangedEntityEntry>();
            }

            // OfType keeps entities of T and its subclasses. AsQueryable lets the string filter
            // run in memory over them.
            var typed = changes.Select(e => e.Entity).OfType<T>().AsQueryable();

            if (!string.IsNullOrEmpty(filter) && filter != "*")
            {
                typed = typed.Where(filter);
            }

            var set = typed.ToHashSet<T>();

            // The matching entities select their original entries, in their original order. For
            // example, two Order entries and one Customer entry, with type Order and filter "*",
            // give the two Order entries.
            return changes.Where(e => set.Contains(e.Entity)).ToList();
        }

        private static Dictionary<Type, MethodInfo> HasChangesMethods = new Dictionary<Type, MethodInfo>();

        private static MethodInfo HasChangesMethod(Type type)
        {
            lock (GetChangesMethods)
            {
                if (!HasChangesMethods.TryGetValue(type, out var method))
                {
                    HasChangesMethods[type] = method = typeof(DbContextExtensions).GetMethod(nameof(HasChanges), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(new Type[] { type });
                }
                return method;
            }
        }

        public static bool HasChanges(this IList<ChangedEntityEntry> changes, Type type, string filter)
        {
            return (bool)HasChangesMethod(type).Invoke(null, new object[] { changes, filter });
        }

        private static bool HasChanges<T>(IList<ChangedEntityEntry> changes, string filter) where T : class
        {
            // As in GetChanges, "none" matches nothing.
            if (filter == "none")
            {
                return false;
            }

            var typed = changes.Select(e => e.Entity).OfType<T>().AsQueryable();

            if (!string.IsNullOrEmpty(filter) && filter != "*")
            {
                typed = typed.Where(filter);
            }

            return typed.Any();
        }
    }
}
