/*
 * Extension methods over Entity Framework Core change tracking that select pending changes, read
 * or write tracked property values, and issue a raw SQL update for primary key changes. The
 * Changes and PropertyChanges overloads filter entries by EntityState: Added and Deleted entries
 * always pass, and Modified entries pass only when the named properties are marked modified. The
 * value helpers pair properties with values through Merge and read through CurrentValues.
 * ChangePrimaryKeyAsync builds a parameterised UPDATE from the key columns' old and new values and
 * expects exactly one affected row.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Platform.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.EntityFrameworkCore.ChangeTracking
{
    public static class EntityEntryExtension
    {
        /// <summary>
        /// Unchanged and Detached entries are dropped, so only entries that SaveChanges would write
        /// remain.
        /// </summary>
        public static IEnumerable<EntityEntry> Changes(this IEnumerable<EntityEntry> entries) =>
          entries.Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || e.State == EntityState.Modified);

        public static IEnumerable<EntityEntry> Changes(this ChangeTracker tracker) =>
          tracker.Entries().Changes();

        public static IEnumerable<EntityEntry<TEntity>> Changes<TEntity>(this IEnumerable<EntityEntry<TEntity>> entries) where TEntity : class =>
          entries.Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || e.State == EntityState.Modified);


        public static IEnumerable<EntityEntry<TEntity>> Changes<TEntity>(this ChangeTracker tracker) where TEntity : class =>
          tracker.Entries<TEntity>().Changes();

        /// <summary>
        /// An empty properties array lets every Modified entry through. Otherwise a Modified entry
        /// passes if any one of the named properties is modified. Added and Deleted entries pass
        /// whatever names are given.
        /// </summary>
        public static IEnumerable<EntityEntry<TEntity>> Changes<TEntity>(this ChangeTracker tracker, params string[] properties) where TEntity : class =>
          tracker.Entries<TEntity>().Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || (e.State == EntityState.Modified && (!properties.Any() || properties.Any(p => e.Property(p).IsModified ))));


        /// <summary>
        /// Each higher-arity overload repeats this test with more selectors OR-ed together. The
        /// selectors only narrow Modified entries.
        /// </summary>
        public static IEnumerable<EntityEntry<TEntity>> PropertyChanges<TEntity, T1>(this IEnumerable<EntityEntry<TEntity>> entries, Expression<Func<TEntity, T1>> p1) where TEntity : class =>
          entries.Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || (e.State == EntityState.Modified && e.Property(p1).IsModified));

        public static IEnumerable<EntityEntry<TEntity>> PropertyChanges<TEntity, T1, T2>(this IEnumerable<EntityEntry<TEntity>> entries, Expression<Func<TEntity, T1>> p1, Expression<Func<TEntity, T2>> p2) where TEntity : class =>
          entries.Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || (e.State == EntityState.Modified && (e.Property(p1).IsModified || e.Property(p2).IsModified)));

        public static IEnumerable<EntityEntry<TEntity>> PropertyChanges<TEntity, T1, T2, T3>(this IEnumerable<EntityEntry<TEntity>> entries, Expression<Func<TEntity, T1>> p1, Expression<Func<TEntity, T2>> p2, Expression<Func<TEntity, T3>> p3) where TEntity : class =>
          entries.Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || (e.State == EntityState.Modified && (e.Property(p1).IsModified || e.Property(p2).IsModified || e.Property(p3).IsModified)));

        public static IEnumerable<EntityEntry<TEntity>> PropertyChanges<TEntity, T1, T2, T3, T4>(this IEnumerable<EntityEntry<TEntity>> entries, Expression<Func<TEntity, T1>> p1, Expression<Func<TEntity, T2>> p2, Expression<Func<TEntity, T3>> p3, Expression<Func<TEntity, T4>> p4) where TEntity : class =>
          entries.Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || (e.State == EntityState.Modified && (e.Property(p1).IsModified || e.Property(p2).IsModified || e.Property(p3).IsModified || e.Property(p4).IsModified)));

        public static IEnumerable<EntityEntry<TEntity>> PropertyChanges<TEntity, T1, T2, T3, T4, T5>(this IEnumerable<EntityEntry<TEntity>> entries, Expression<Func<TEntity, T1>> p1, Expression<Func<TEntity, T2>> p2, Expression<Func<TEntity, T3>> p3, Expression<Func<TEntity, T4>> p4, Expression<Func<TEntity, T5>> p5) where TEntity : class =>
          entries.Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || (e.State == EntityState.Modified && (e.Property(p1).IsModified || e.Property(p2).IsModified || e.Property(p3).IsModified || e.Property(p4).IsModified || e.Property(p5).IsModified)));

        /// <summary>
        /// Each property is matched with the value in the same position and compared with
        /// object.Equals, so a null on both sides counts as equal. The result is true only if every
        /// pair matches.
        /// </summary>
        public static bool HasPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties, IEnumerable<object> values) =>
            properties.Merge(values).All(t => object.Equals(source.CurrentValues[t.Item1], t.Item2));

        public static void SetPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties, IEnumerable<object> values) {
            foreach (var t in properties.Merge(values))
                source.CurrentValues[t.Item1] = t.Item2;
        }

        /// <summary>
        /// Values come back in the order of the properties given, which lets the array be passed
        /// back to HasPropertyValues or SetPropertyValues later.
        /// </summary>
        public static object[] GetPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties) =>
            properties.Select(p => source.CurrentValues[p]).ToArray();


        /// <summary>
        /// The array follows the key's property order. For a composite key (CustomerId, Line)
        /// holding 7 and 2 it is [7, 2].
        /// </summary>
        public static object[] GetPrimaryKeyValues(this EntityEntry entry) =>
            entry.Metadata.FindPrimaryKey().Properties.Select(p => entry.Property(p.Name).CurrentValue).ToArray();

        /// <summary>
        /// The index's properties are read from current values, so edits not yet saved show up
        /// here.
        /// </summary>
        public static object[] GetUniqueKeyValues(this EntityEntry entry, IIndex index) =>
            index.Properties.Select(p => entry.Property(p.Name).CurrentValue).ToArray();


        public static async Task ChangePrimaryKeyAsync(this EntityEntry entry, IEnumerable<object> values, CancellationToken cancellationToken = default) {
            String table = entry.Metadata.GetTableName();
            IReadOnlyList<IProperty> properties = entry.Metadata.FindPrimaryKey().Properties;
            StoreObjectIdentifier store = StoreObjectIdentifier.Table(table, entry.Metadata.GetSchema());

            // Each key column gets a new and an old parameter named after it. A composite key on
            // columns A and B yields "SET [A] = @newA, [B] = @newB" and "WHERE [A] = @oldA AND [B]
            // = @oldB".
            string setClause = String.Join(", ", properties.Select(p => $"[{RelationalPropertyExtensions.GetColumnName((IReadOnlyProperty)p, in store)}] = @new{RelationalPropertyExtensions.GetColumnName((IReadOnlyProperty)p, in store)}"));
            string whereClause = String.Join(" AND ", properties.Select(p => $"[{RelationalPropertyExtensions.GetColumnName((IReadOnlyProperty)p, in store)}] = @old{RelationalPropertyExtensions.GetColumnName((IReadOnlyProperty)p, in store)}"));

            // The old values are read from the entry's current values, so the WHERE clause targets
            // the row as the context currently knows it. The entry's own key values are not
            // changed by this method.
            IEnumerable<SqlParameter> parameters =
                properties.Select(p => new SqlParameter($"old{RelationalPropertyExtensions.GetColumnName((IReadOnlyProperty)p, in store)}", entry.CurrentValues[p])).Concat(
                properties.Merge(values).Select(p => new SqlParameter($"new{RelationalPropertyExtensions.GetColumnName((IReadOnlyProperty)p.Item1, in store)}", p.Item2))
            );


            // The table is qualified with its schema when the entity maps to one; otherwise the
            // statement targets whatever schema the connection resolves by default.
            String schema = entry.Metadata.GetSchema();
            String qualifiedTable = schema == null ? $"[{table}]" : $"[{schema}].[{table}]";
            String sql = $"UPDATE {qualifiedTable} SET {setClause} WHERE {whereClause}";
            int changes = await entry.Context.SqlAsync(sql, parameters.ToArray(), cancellationToken);

            // Zero rows means no row matched the old key. Any count other than one is raised as a
            // concurrency exception.
            if (changes != 1)
                throw new DbUpdateConcurrencyException($"Concurrency Exception when changing primary key. Expected to update 1 row but updated {changes} rows");
        }

        /// <summary>
        /// Format "I" gives the state, the CLR type name, the bracketed key values and then one
        /// braced group per index. For example, a Modified Order with key 5 and one index holding
        /// "x" and 2 gives "Modified Order [5] = {x,2}". Any other format calls the parameterless
        /// instance ToString, not this extension.
        /// </summary>
        public static string ToString(this EntityEntry entry, string format) =>
            format == "I" ? $"{entry.State} {entry.Metadata.ClrType.Name} [{String.Join(",", entry.GetPrimaryKeyValues())}] = {String.Join(" ", entry.Metadata.GetIndexes().Select(i => $"{{{String.Join(",", entry.GetUniqueKeyValues(i))}}}"))}" : entry.ToString();
    }
}
