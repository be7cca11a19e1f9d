/*
 * Extension methods over EF Core change-tracking entries. They filter tracked entries down to
 * pending changes, read and write current values by property list, and rewrite a row's primary key
 * with a raw SQL UPDATE. They also format an entry and load navigation graphs along dot-separated
 * paths. The Materialize methods copy the entry's current values into a fresh object and attach
 * copies of loaded navigations. ExpandAsync only loads navigations into the tracked entities
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.EntityFramework;

public static class EntityEntryExtension
{
   /// <summary>
   /// Unchanged and Detached entries are dropped; the filter is lazy and runs only when the result
   /// is enumerated.
   /// </summary>
   public static IEnumerable<EntityEntry> Changes(this IEnumerable<EntityEntry> entries)
   {
      return entries.Where(e => e.State is EntityState.Added or EntityState.Deleted or EntityState.Modified);
   }

   public static IEnumerable<EntityEntry> Changes(this ChangeTracker tracker)
   {
      return tracker.Entries().Changes();
   }

   /// <summary>
   /// Typed twin of the filter above, so callers keep EntityEntry&lt;TEntity&gt; without casting.
   /// </summary>
   public static IEnumerable<EntityEntry<TEntity>> Changes<TEntity>(this IEnumerable<EntityEntry<TEntity>> entries) where TEntity : class
   {
      return entries.Where(e => e.State is EntityState.Added or EntityState.Deleted or EntityState.Modified);
   }

   public static IEnumerable<EntityEntry<TEntity>> Changes<TEntity>(this ChangeTracker tracker) where TEntity : class
   {
      return tracker.Entries<TEntity>().Changes();
   }

   /// <summary>
   /// Each property is compared with its paired value through object.Equals, so boxed values
   /// compare by value. The first mismatch returns false; an empty pairing returns true.
   /// </summary>
   public static bool HasPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties, IEnumerable<object> values)
   {
      foreach(var (prop, value) in properties.Merge(values))
      {
         if(!Equals(source.CurrentValues[prop], value))
         {
            return false;
         }
      }

      return true;
   }

   public static void SetPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties, IEnumerable<object> values)
   {
      foreach(var (prop, value) in properties.Merge(values))
      {
         source.CurrentValues[prop] = value;
      }
   }

   /// <summary>
   /// Values come back in the order the properties are given, so the array can be passed to
   /// HasPropertyValues or SetPropertyValues with the same property list.
   /// </summary>
   public static object[] GetPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties)
   {
      return properties.Select(p => source.CurrentValues[p]).ToArray();
   }

   /// <summary>
   /// Values follow the key's property order, which is the order EF expects for composite key
   /// lookups.
   /// </summary>
   public static object[] GetPrimaryKeyValues(this EntityEntry entry)
   {
      return entry.Metadata.FindPrimaryKey().Properties.Select(p => entry.Property(p.Name).CurrentValue).ToArray();
   }

   /// <summary>
   /// Any index may be passed, not only unique ones; ToString passes every index of the entity
   /// type.
   /// </summary>
   public static object[] GetUniqueKeyValues(this EntityEntry entry, IIndex index)
   {
      return index.Properties.Select(p => entry.Property(p.Name).CurrentValue).ToArray();
   }

   public static async Task ChangePrimaryKeyAsync(this EntityEntry entry, IEnumerable<object> values, CancellationToken cancellationToken = default)
   {
      var sourceTable = entry.Metadata.GetTableName();
      var key = entry.Metadata.FindPrimaryKey().Properties;
      var store = StoreObjectIdentifier.Table(sourceTable, entry.Metadata.GetSchema());
      var assignments = String.Join(", ", key.Select(p => "[" + p.GetColumnName(store) + "] = @new" + p.GetColumnName(store)));
      var filter = String.Join(" AND ", key.Select(p => "[" + p.GetColumnName(store) + "] = @old" + p.GetColumnName(store)));
      // Old and new parameter names both derive from the column name, with "old" and "new"
      // prefixes, so they match the placeholders built just above.
      var arguments = key.Select(p => new SqlParameter("old" + p.GetColumnName(store), entry.CurrentValues[p])).Concat(
         key.Merge(values).Select(p => new SqlParameter("new" + p.Item1.GetColumnName(store), p.Item2)));
      var schema = entry.Metadata.GetSchema();
      // A null schema leaves the table unqualified, so the database's default schema applies.
      var table = schema == null ? "[" + sourceTable + "]" : "[" + schema + "].[" + sourceTable + "]";
      var statement = $"UPDATE {table} SET {assignments} WHERE {filter}";
      var affected = await entry.Context.SqlAsync(statement, arguments.ToArray(), cancellationToken);
      // Zero rows means the old key no longer matches a row, for example after a concurrent change
      // or delete. Anything other than exactly one row is reported as a concurrency failure.
      if(affected != 1)
      {
         throw new DbUpdateConcurrencyException($"Concurrency Exception when changing primary key. Expected to update 1 row but updated {affected} rows");
      }
   }

   /// <summary>
   /// With format "I", a Modified Order with key 5 and one index over values 3 and 12 gives
   /// "Modified Order [5] = {3,12}". Any other format falls back to the entry's own ToString.
   /// </summary>
   public static string ToString(this EntityEntry entry, string format)
   {
      if(format == "I")
      {
         var keys = string.Join(",", entry.GetPrimaryKeyValues());
         var indexes = string.Join(" ", entry.Metadata.GetIndexes().Select(i => "{" + string.Join(",", entry.GetUniqueKeyValues(i)) + "}"));
         return $"{entry.State} {entry.Metadata.ClrType.Name} [{keys}] = {indexes}";
      }

      return entry.ToString();
   }

   /// <summary>
   /// A path such as "Lines.Product" becomes ["Lines","Product"]; each step names one navigation
   /// level.
   /// </summary>
   public static object Materialize(this EntityEntry entry, string[] expands)
   {
      var paths = expands.Select(p => p.Split('.')).ToArray();
      return Materialize(entry, paths);
   }

   public static TEntity Materialize<TEntity>(this EntityEntry<TEntity> entry, string[] expands) where TEntity : class
   {
      var paths = expands.Select(p => p.Split('.')).ToArray();
      return (TEntity)Materialize(entry, paths);
   }

   /// <summary>
   /// CurrentValues.ToObject builds a new instance holding the scalar values. The first segments
   /// name the navigations to load at this level. The tails of every path are handed to every
   /// child, not only to children under their own head. With paths Lines.Product and Customer, the
   /// Customer child also receives ["Product"].
   /// </summary>
   private static object Materialize(this EntityEntry entry, string[][] paths)
   {
      var segments = paths.Select(p => p.FirstOrDefault()).Where(p => !string.IsNullOrEmpty(p)).ToArray();
      var remaining = paths.Where(p => p.Length > 1).Select(p => p.Skip(1).ToArray()).ToArray();
      var result = entry.CurrentValues.ToObject();

      // Only navigations backed by a CLR property can be assigned by reflection; shadow
      // navigations are skipped.
      foreach(var property in entry.References.Where(p => p.Metadata.PropertyInfo != null))
      {
         if(segments.Contains(property.Metadata.Name))
         {
            // Load queries the database unless EF already marks the navigation as loaded.
            property.Load();
            if(property.CurrentValue != null)
            {
               var value = Materialize(entry.Context.Entry(property.CurrentValue), remaining);
               property.Metadata.PropertyInfo.SetValue(result, value);
            }
         }
      }

      foreach(var property in entry.Collections.Where(p => p.Metadata.PropertyInfo != null))
      {
         if(segments.Contains(property.Metadata.Name))
         {
            property.Load();
            if(property.CurrentValue != null)
            {
               // The copy goes into a new List<T> built from the property's generic argument. For
               // example, ICollection<Line> becomes List<Line>, which must be assignable to the
               // property.
               var type = typeof(List<>).MakeGenericType(property.Metadata.PropertyInfo.PropertyType.GenericTypeArguments);
               var list = (System.Collections.IList)Activator.CreateInstance(type);
               foreach(var ele in property.CurrentValue)
               {
                  var value = Materialize(entry.Context.Entry(ele), remaining);
                  list.Add(value);
               }

               // An empty loaded collection leaves the property at whatever the fresh instance
               // holds.
               if(list.Count > 0)
               {
                  property.Metadata.PropertyInfo.SetValue(result, list);
               }
            }
         }
      }

      return result;
   }

   public static async Task<object> MaterializeAsync(this EntityEntry entry, string[] expands, CancellationToken cancellationToken)
   {
      var paths = expands.Select(p => p.Split('.')).ToArray();
      return await MaterializeAsync(entry, paths, cancellationToken);
   }

   public static async Task<TEntity> MaterializeAsync<TEntity>(this EntityEntry<TEntity> entry, string[] expands, CancellationToken cancellationToken) where TEntity : class
   {
      var paths = expands.Select(p => p.Split('.')).ToArray();
      return (TEntity)await MaterializeAsync(entry, paths, cancellationToken);
   }

   /// <summary>
   /// Follows the same walk as the synchronous version. The difference is that navigations not
   /// named at this level are explicitly set to null on the copy.
   /// </summary>
   private static async Task<object> MaterializeAsync(this EntityEntry entry, string[][] paths, CancellationToken cancellationToken)
   {
      var segments = paths.Select(p => p.FirstOrDefault()).Where(p => !string.IsNullOrEmpty(p)).ToArray();
      var remaining = paths.Where(p => p.Length > 1).Select(p => p.Skip(1).ToArray()).ToArray();
      var result = entry.CurrentValues.ToObject();

      foreach(var property in entry.References.Where(p => p.Metadata.PropertyInfo != null))
      {
         // This also clears navigations that the new instance may have initialised, so only
         // requested branches appear in the result.
         if(!segments.Contains(property.Metadata.Name))
         {
            property.Metadata.PropertyInfo.SetValue(result, null);
            continue;
         }

         await property.LoadAsync(cancellationToken);
         if(property.CurrentValue != null)
         {
            var value = await MaterializeAsync(entry.Context.Entry(property.CurrentValue), remaining, cancellationToken);
            property.Metadata.PropertyInfo.SetValue(result, value);
         }
      }

      foreach(var property in entry.Collections.Where(p => p.Metadata.PropertyInfo != null))
      {
         if(!segments.Contains(property.Metadata.Name))
         {
            property.Metadata.PropertyInfo.SetValue(result, null);
            continue;
         }

         await property.LoadAsync(cancellationToken);
         if(property.CurrentValue != null)
         {
            var type = typeof(List<>).MakeGenericType(property.Metadata.PropertyInfo.PropertyType.GenericTypeArguments);
            var list = (System.Collections.IList)Activator.CreateInstance(type);
            foreach(var ele in property.CurrentValue)
            {
               var value = await MaterializeAsync(entry.Context.Entry(ele), remaining, cancellationToken);
               list.Add(value);
            }

            if(list.Count > 0)
            {
               property.Metadata.PropertyInfo.SetValue(result, list);
            }
         }
      }

      return result;
   }

   /// <summary>
   /// Paths are expanded one after another. Entities are loaded into the context and wired up
   /// through its navigation fixup; nothing is copied.
   /// </summary>
   public static async Task ExpandAsync(this EntityEntry entry, string[] paths, CancellationToken cancellationToken)
   {
      foreach(var path in paths)
      {
         await ExpandInternalAsync(entry, path.Split('.'), cancellationToken);
      }
   }

   public static async Task ExpandAsync(this EntityEntry entry, string path, CancellationToken cancellationToken)
   {
      await ExpandInternalAsync(entry, path.Split('.'), cancellationToken);
   }

   /// <summary>
   /// The first segment is tried as a reference, then as a collection. A name matching neither is
   /// ignored without error.
   /// </summary>
   private static async Task ExpandInternalAsync(EntityEntry entry, string[] path, CancellationToken cancellationToken)
   {
      var part = path.First();
      var remaining = path.Skip(1).ToArray();

      var reference = entry.References.FirstOrDefault(c => c.Metadata.Name == part);
      if(reference != null)
      {
         await reference.LoadAsync(cancellationToken);
         // A null reference ends that branch, because there is no entity to descend into.
         if(remaining.Any() && reference.CurrentValue != null)
         {
            await ExpandInternalAsync(entry.Context.Entry(reference.CurrentValue), remaining, cancellationToken);
         }

         return;
      }

      var collection = entry.Collections.FirstOrDefault(c => c.Metadata.Name == part);
      if(collection != null)
      {
         await collection.LoadAsync(cancellationToken);
         // Each loaded element gets its own tracked entry, and the rest of the path is followed
         // from there.
         if(remaining.Any())
         {
            foreach(var ele in collection.CurrentValue)
            {
               await ExpandInternalAsync(entry.Context.Entry(ele), remaining.ToArray(), cancellationToken);
            }
         }
      }
   }
}
