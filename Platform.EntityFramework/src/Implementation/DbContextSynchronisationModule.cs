/*
 * Synchronises rows between databases through one EF Core context. A sender builds a response of
 * changed rows and tombstones, filtered by the requester's per-table, per-origin watermarks. A
 * receiver applies that response inside one transaction, settling key clashes by change date and
 * then by origin, and then moves its EntitySyncState watermarks and identity counter forward for
 * that remote origin. Before a normal save, UpdateSyncInformation stamps tracked changes with one
 * timestamp and the local origin, and turns deletions into tombstones. Initialize must run first,
 * because every member reads the stored context.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Extensions;
using Platform.EntityFramework.Models;
using Platform.Extensions;
using Platform.Logging;
using Platform.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Implementation{
    /// <summary>
    /// An instance is bound to a single context by Initialize, and generic helpers are reached by
    /// reflection on the runtime entity type.
    /// </summary>
    public class DbContextSynchronisationModule:IDbContextSynchronisationModule,IDbContextSynchronisation
    {
        private readonly ILogger Logger;
        /// <summary>
        /// Origin written onto locally changed rows and tombstones. While it is null,
        /// UpdateSyncInformation does nothing.
        /// </summary>
        protected virtual string LocalOrigin { get; set; }
        DbContext Context;
        Func<bool,CancellationToken,Task<int>> SaveChangesAsync;
        /// <summary>
        /// Supplies the single timestamp that UpdateSyncInformation writes to every change in one
        /// pass.
        /// </summary>
        private readonly ITimestampService TimestampService;
        public DbContextSynchronisationModule(ILogger<DbContextSynchronisationModule> logger,ITimestampService timestampService)
        {
            Logger = logger;
            TimestampService = timestampService;
        }
        
        /// <summary>
        /// Must be called before any other member. A null localOrigin leaves the current
        /// LocalOrigin as it is, so a value set by a subclass survives.
        /// </summary>
        public void Initialize(DbContext context, Func<bool, CancellationToken, Task<int>> saveMethodAsync, string localOrigin = null)
        {
            this.Context = context;
            this.SaveChangesAsync = saveMethodAsync;
            if (localOrigin != null)
                this.LocalOrigin = localOrigin;
  
        }
        
        
        /// <summary>
        /// Resolved once so CreateSyncResponseAsync can close the private generic method over a
        /// runtime type. With these binding flags, making the method public or renaming it would
        /// make GetMethod return null.
        /// </summary>
        static readonly MethodInfo GetSyncChangesAsyncMethodInfo = typeof(DbContextSynchronisationModule).GetMethod(nameof(DbContextSynchronisationModule.GetSyncResponseChangesAsync), BindingFlags.NonPublic | BindingFlags.Instance);
        #region Create Response
        /// <summary>
        /// Each request state for this table adds another filter, and the filters combine with AND.
        /// Example: states A@10 and B@20. A row from A at 15 passes both filters and is sent, a row
        /// from B at 15 fails the B filter, and a row from C always passes. Rows with a null origin
        /// are never sent.
        /// </summary>
        async Task<IEnumerable> GetSyncResponseChangesAsync<TEntity>(EntitySyncState[] states, CancellationToken cancellationToken) where TEntity : class, IEntitySync
        {
            var name = Context.Model.FindEntityType(typeof(TEntity)).GetTableName();
            var query = Context.Set<TEntity>().AsNoTracking().Where(e => e.LastChangeOrigin != null);
            foreach (var state in states.Where(e => e.TableName == name))
                query = query.Where(e => e.LastChangeOrigin != state.LastChangeOrigin || (e.LastChangeOrigin == state.LastChangeOrigin && e.LastChangeDate > state.LastChangeDate));

            var data = await query.ToArrayAsync(cancellationToken);

            // Row-version values are not sent. On the receiving side, UpdateSyncRowAsync fills
            // Timestamp from the stored row, or leaves it null for an insert.
            foreach (var row in data)
                if (row is IEntityBase e)
                    e.Timestamp = null;
            
            // Collection navigations are nulled so only flat rows go out. The receiver also clears
            // all navigations in ClearNavigations.
            foreach (var n in Context.Model.FindEntityType(typeof(TEntity)).GetNavigations().Where(n => n.IsCollection))
                foreach (var row in data)
                    row.SetPropertyValue(n.Name, null);

            return data;
        }
        /// <summary>
        /// True when the mapped type has any index, unique or not.
        /// </summary>
        bool HasIndexes(Type t)
        {
            return Context.Model.FindEntityType(t).GetIndexes().Any();
        }
        
        
        /// <summary>
        /// Uses the same watermark rule as GetSyncResponseChangesAsync, applied to tombstones of
        /// one table.
        /// </summary>
        async Task<EntityTombstone[]> GetSyncTombstonesAsync(string tableName, EntitySyncState[] states, CancellationToken cancellationToken)
        {
            var query = Context.Set<EntityTombstone>().AsNoTracking().Where(e => e.TableName == tableName);
            
            foreach (var state in states.Where(e => e.TableName == tableName))
                query = query.Where(e => e.LastChangeOrigin != state.LastChangeOrigin || (e.LastChangeOrigin == state.LastChangeOrigin &&  e.LastChangeDate > state.LastChangeDate));

            return await query.ToArrayAsync(cancellationToken);
        }
        

        #endregion
        
        #region Process Response
        
        /// <summary>
        /// Same reflection pattern as above, so GetUniqueKeyViolationsAsync can reach the generic
        /// method with the runtime type.
        /// </summary>
        static readonly MethodInfo GetUniqueKeyViolationsGenericAsyncMethodInfo = typeof(DbContextSynchronisationModule).GetMethod(nameof(DbContextSynchronisationModule.GetUniqueKeyViolationsGenericAsync), BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Reads the stored row by key. If there is none, the remote row is inserted. Otherwise it
        /// overwrites the stored row only when it is newer, or when the dates are equal and its
        /// origin compares greater. Example: both dates are 5, remote origin "B", local origin "A":
        /// Compare gives a value above 0, so the state becomes Modified. If the remote row loses,
        /// the entry keeps its untouched state and the next save writes nothing for it.
        /// </summary>
        async Task UpdateSyncRowAsync(EntitySync remote,CancellationToken cancellationToken)
        {
            var entry = Context.Entry(remote);
            var local = await entry.GetDatabaseValuesAsync(cancellationToken);
            if (local == null)
            {
                remote.Timestamp = null!;
                entry.State = EntityState.Added;
            }
            else
            {
                var localDate = (DateTimeOffset)local["LastChangeDate"];
                var localOrigin = (string) local["LastChangeOrigin"];
                if (remote.LastChangeDate > localDate || (remote.LastChangeDate == localDate && string.Compare(remote.LastChangeOrigin,localOrigin) > 0))
                {
                    // Copies the stored Timestamp so the update carries the row version currently
                    // in the database.
                    remote.Timestamp = (byte[]) local["Timestamp"];
                    entry.State = EntityState.Modified;
                }

            }
        }
        /// <summary>
        /// For each unique index, looks for a stored row whose index columns equal this entity's
        /// current values. A match with a different Id is a clash. The same stored row can be
        /// returned once per index it clashes on.
        /// </summary>
        async Task<IEnumerable<IEntitySync>> GetUniqueKeyViolationsGenericAsync<TEntity>(TEntity entity, CancellationToken cancellationToken) where TEntity:class,IEntitySync
        {
            var entityType = Context.Model.FindEntityType(typeof(TEntity))!;
            var entry = Context.Entry(entity);
            var results = new List<IEntitySync>();

            
            foreach (var index in entityType.GetIndexes().Where(i=>i.IsUnique))
            {
                var violation = await Context.Set<TEntity>().AsNoTracking().Where(index.Properties, index.Properties.Select(p => entry.CurrentValues[p]).ToArray()).FirstOrDefaultAsync(cancellationToken);
                if(violation != null && violation.Id != entity.Id)
                    results.Add(violation);
            }
            return results;
        }
        /// <summary>
        /// Closes the generic method over the runtime type. Invoke returns the Task started by the
        /// async method.
        /// </summary>
        Task<IEnumerable<IEntitySync>> GetUniqueKeyViolationsAsync(IEntitySync entity,CancellationToken cancellationToken)
        {
            return (Task < IEnumerable < IEntitySync >>) GetUniqueKeyViolationsGenericAsyncMethodInfo.MakeGenericMethod(entity.GetType()).Invoke(this,new object[] { entity,cancellationToken })!;
        }
        /// <summary>
        /// Finds the mapped entity type by table name. An unknown table returns before anything is
        /// added, so no tombstone is stored for it.
        /// </summary>
        async Task DeleteSyncRowAsync(EntityTombstone item,CancellationToken cancellationToken)
        {
            var type = Context.Model.GetEntityTypes().FirstOrDefault(e => e.GetTableName() == item.TableName)?.ClrType;
            if (type == null) return;
            
            // Looks the row up by the tombstone's Id. The tombstone is stored whether or not the
            // row existed.
            var entity = await Context.FindAsync(type, new object[] { item.Id }, cancellationToken);
            if (entity != null)
            {
                Context.Remove(entity);
            }
            Context.Add(item);
            
        }
        /// <summary>
        /// Moves the watermark for each (remote origin, change origin, table) group forward only.
        /// Example: rows from A at 5 and 9 with a state at 7 set the state to 9, while a state at
        /// 12 stays at 12. Groups with a null origin are skipped. A new state starts at the default
        /// date, so the group's maximum is always applied to it.
        /// </summary>
        async Task UpdateSyncStateAsync(string remoteOrigin, string tableName, IEnumerable<EntitySync> rows, CancellationToken cancellationToken)
        {
            foreach (var group in rows.GroupBy(e => e.LastChangeOrigin).Where(e => e.Key != null))
            {
                var state = await Context.Set<EntitySyncState>().FirstOrDefaultAsync(s => s.LastSyncOrigin == remoteOrigin && s.LastChangeOrigin == group.Key && s.TableName == tableName, cancellationToken);
                if (state == null)
                    Context.Add(state = new EntitySyncState {LastSyncOrigin = remoteOrigin, TableName = tableName, LastChangeOrigin = group.Key});
                var latest = group.Max(e => e.LastChangeDate);
                if (latest > state.LastChangeDate)
                    state.LastChangeDate = latest;
            }
        }
        /// <summary>
        /// Same forward-only rule for tombstones, grouped by change origin and table together.
        /// Groups with a null origin are not skipped here.
        /// </summary>
        async Task UpdateSyncStateAsync(string remoteOrigin, IEnumerable<EntityTombstone> rows, CancellationToken cancellationToken)
        {
            foreach (var group in rows.GroupBy(t => new { t.LastChangeOrigin, t.TableName }))
            {
                var state = await Context.Set<EntitySyncState>().FirstOrDefaultAsync(s => s.LastSyncOrigin == remoteOrigin && s.LastChangeOrigin == group.Key.LastChangeOrigin && s.TableName == group.Key.TableName, cancellationToken);
                if (state == null)
                    Context.Add(state = new EntitySyncState {LastSyncOrigin = remoteOrigin, TableName = group.Key.TableName, LastChangeOrigin = group.Key.LastChangeOrigin});
                var latest = group.Max(e => e.LastChangeDate);
                if (latest > state.LastChangeDate)
                    state.LastChangeDate = latest;
            }
        }
        /// <summary>
        /// The remote row wins. Its primary key values are read before both entries are detached.
        /// ChangePrimaryKeyAsync then moves the stored clashing row onto those key values while
        /// neither entry is tracked.
        /// </summary>
        async Task CascadeUseRemoteAsync(IEntitySync row,IEntitySync violation,CancellationToken cancellationToken)
        {
            var violationEntry = Context.Entry(violation);
            var rowEntry = Context.Entry(row);
            var propertyValues = rowEntry.GetPropertyValues(rowEntry.Metadata.FindPrimaryKey().Properties);
            violationEntry.State = EntityState.Detached;
            rowEntry.State = EntityState.Detached;
            
            await violationEntry.ChangePrimaryKeyAsync(propertyValues, cancellationToken);
        }
        /// <summary>
        /// The stored row wins. The remote row takes the stored row's Id, and child rows in the
        /// response that pointed at the remote Id are repointed. Example: remote Id 7 clashes with
        /// stored Id 3, so the row becomes 3 and children with foreign key 7 get 3. Only
        /// single-column foreign keys match, because a one-value array is compared.
        /// </summary>
        void CascadeUseLocal(IEntitySync row,IEntitySync violation,EntitySyncData data,CancellationToken cancellationToken)
        {
            // row's a synchronised record
            // violation is a record that prevents row's id from changing

            var oldid = violation.Id;
            var id = row.Id;
            row.Id = violation.Id;
            var violationEntry = Context.Entry(violation);
            violationEntry.State = EntityState.Detached;
            
            foreach (var fk in violationEntry.Metadata.GetReferencingForeignKeys())
            {
                var properties = fk.Properties;
                foreach (var childRow in data.GetRows(properties.First().DeclaringEntityType.ClrType))
                {
                    var childEntry = Context.Entry(childRow);
                    if(childEntry.HasPropertyValues(properties, new object[] { id }))
                        childEntry.SetPropertyValues(properties, new object[] { oldid });
                    
                    
                    // Every child entry checked here is detached again, whether or not it was
                    // rewritten, so the lookup tracks none of them.
                    childEntry.State = EntityState.Detached;
                }
            }
            
        }
        /// <summary>
        /// Each clash is settled by newest change date, and a tie goes to the greater origin. The
        /// method returns false on every path, so the loop in ProcessSyncResponseAsync calls it
        /// once per row.
        /// </summary>
        async Task<bool> ResolveUniqueKeyConstraintAsync(IEntitySync row,EntitySyncData data,CancellationToken cancellationToken)
        {
            // other entities using the same unique index must either change  as they're not tracked by this context
            // determine who's changed most recently
            // apply the change but rewrite the data so child objects change too
            
            var violations = await GetUniqueKeyViolationsAsync(row, cancellationToken);
            foreach (var violation in violations)
            {
                // use the most recent
                if (violation.LastChangeDate > row.LastChangeDate || 
                    (violation.LastChangeDate == row.LastChangeDate && string.Compare(violation.LastChangeOrigin, row.LastChangeOrigin) > 0))
                {
                    Logger.Debug($"Resolve Unique Key Use Local {row.GetType().Name} {row.Id} local {violation.LastChangeOrigin}:{violation.LastChangeDate} >= remote {row.LastChangeOrigin}:{row.LastChangeDate}");
                    
                    // the local data takes precidence
                    // it should mean the remote data will be updated in a later commit
                    // remember this commit will alter data locally used to update clients with - which may cause havok for anyone else accessing those tables
                    CascadeUseLocal(row, violation,data,cancellationToken);
                }
                else
                {
                    Logger.Debug($"Resolve Unique Key Use Remote {row.GetType().Name} {row.Id} local {violation.LastChangeOrigin}:{violation.LastChangeDate} < remote {row.LastChangeOrigin}:{row.LastChangeDate}");
                    await CascadeUseRemoteAsync(row,violation,cancellationToken);
                }
            }
            return false;
        }
        /// <summary>
        /// Used after a duplicate-key save failure: re-reads the stored row by the entry's key. The
        /// key text is for logging only; for example, a single key 5 gives "{5}".
        /// </summary>
        async Task<bool> ResolvePrimaryKeyConstraintAsync(EntityEntry entry, CancellationToken cancellationToken)
        {
            // two of same thing it's a single key 
            // other entities using the same unique index must either change  as they're not tracked by this context
            // determine who's changed most recently
            var rowDate = (DateTimeOffset)entry.CurrentValues["LastChangeDate"];
            var rowOrigin = (string)entry.CurrentValues["LastChangeOrigin"];
            string key = "{" + string.Join(", ", entry.GetPropertyValues(entry.Metadata.FindPrimaryKey().Properties)) + "}";
            var current = await entry.GetDatabaseValuesAsync(cancellationToken);
            if (current == null)
            {
                // No stored row has this key, so the clash is on a unique index; the remote row is
                // dropped for this save.
                entry.State = EntityState.Detached;
                return true;
            }
            var currentDate = (DateTimeOffset)current["LastChangeDate"];
            var currentOrigin = (string)current["LastChangeOrigin"];

            // Because the first test is >=, equal dates keep the stored row here even before the
            // origin is compared.
            if (currentDate >= rowDate || (currentDate == rowDate && string.Compare(currentOrigin,rowOrigin) > 0))
            {
                // local data takes precidence
                // it should mean the remote data will be updated in a later commit
                // remember this commit will alter data locally used to update clients with - which may cause havok for any one else accessing those tables
                Logger.Debug($"Resolve Primary Key Use Local {key} {entry.Metadata.Name} local {currentOrigin}:{currentDate} >= remote {rowOrigin}:{rowDate}");
                entry.State = EntityState.Detached;
                return true;
            }
            // the remote data takes precidence
            Logger.Debug($"Resolve Primary Key Use Remote {key} {entry.Metadata.Name} local {currentOrigin}:{currentDate} < remote {rowOrigin}:{rowDate}");
            // Marked Modified so the next save overwrites the stored row. The method returns true
            // on every path.
            entry.State = EntityState.Modified;
            return true;
        }
        /// <summary>
        /// A remote row that fails a foreign key check is dropped from this save by detaching it.
        /// </summary>
        Task<bool> ResolveForeignKeyConstraintAsync(EntityEntry entry,string constraint,string table,string column,CancellationToken cancellationToken)
        {
            // child object that was also modified on the server
            // property row their tomestone entry needs removing / marking for deletion
            var remote = entry.Entity as EntitySync;
            Logger.Debug($"Resolve Foreign Key Ignore Remote {remote.Id} {entry.Metadata.Name}");
            entry.State = EntityState.Detached;
            return Task.FromResult(true);
            
        }
        #endregion
        
        /// <summary>
        /// Call before saving. All changes in one call share one timestamp. ToArray is needed
        /// because adding tombstones changes the tracker during the loop. Unchanged and detached
        /// entries are ignored.
        /// </summary>
        public virtual void UpdateSyncInformation()
        {
            if (LocalOrigin == null) return;
            
            
            var timestamp = this.TimestampService.GetNextTimestamp();
            foreach (var entry in Context.ChangeTracker.Entries().Where(e => e.Entity is IEntitySync).ToArray())
            {
                var row = entry.Entity as IEntitySync;
                switch (entry.State)
                {
                    // A deletion is recorded as a tombstone with the row's Id and table, so other
                    // databases can learn of it through GetSyncTombstonesAsync.
                    case EntityState.Deleted:
                        Context.Add(new EntityTombstone
                        {
                            Id = row.Id,
                            TableName = entry.Metadata.GetTableName(),
                            LastChangeDate = timestamp,
                            LastChangeOrigin = this.LocalOrigin
                        });
                        break;
                    case EntityState.Added:
                        row.LastChangeDate = timestamp;
                        row.LastChangeOrigin = this.LocalOrigin;
                        break;
                    case EntityState.Modified:
                        row.LastChangeDate = timestamp;
                        row.LastChangeOrigin = this.LocalOrigin;
                        break;
                }
            }
        }
        #region Request
        /// <summary>
        /// Returns every state kept for the remote origin, including the identity row whose table
        /// is null. That row matches no table filter on the sending side.
        /// </summary>
        public async Task<EntitySyncState[]> CreateSyncRequestAsync(string remoteOrigin,CancellationToken cancellationToken)
        {
          
            return await Context.Set<EntitySyncState>().Where(s => s.LastSyncOrigin == remoteOrigin).ToArrayAsync();
        }
        /// <summary>
        /// For each entity type in the response, the changed rows are set and that table's
        /// tombstones are gathered. The response must already list its entity types.
        /// </summary>
        public async Task<TResponse> CreateSyncResponseAsync<TResponse>(EntitySyncState[] request, TResponse response, CancellationToken cancellationToken) where TResponse:EntitySyncData
        {
            var stones = new List<EntityTombstone>();
            foreach (var t in response.GetEntityTypes())
            {
                // Calls GetSyncResponseChangesAsync for the runtime type through the cached
                // MethodInfo and awaits the returned Task.
                var rows = (IEnumerable)await (Task < IEnumerable >) GetSyncChangesAsyncMethodInfo.MakeGenericMethod(t).Invoke(this, new object[] { request, cancellationToken })!;
                response.SetRows(t, rows);
                var table = Context.Model.FindEntityType(t).GetTableName();
                stones.AddRange(await GetSyncTombstonesAsync(table, request, cancellationToken));
            }

            response.Tombstones = stones;

            return response;
        }
        /// <summary>
        /// Rows are applied first, then tombstones, then watermarks, all inside one transaction. An
        /// exception that escapes skips the commit.
        /// </summary>
        public async Task ProcessSyncResponseAsync(string remoteOrigin,EntitySyncState[] request, EntitySyncData response, CancellationToken cancellationToken)
        {
            
            // Navigations are cleared so attaching a row does not also attach its related objects.
            ClearNavigations(response);
            
            IDbContextTransaction transaction = await Context.Database.BeginTransactionAsync();
            
            var types = response.GetEntityTypes();
            bool complete = false;
            SqlException sqlException = null;
            DbUpdateException updateException = null;
            SqlException sqlUpdateException = null;
            // The body runs once, because complete is set to true at its end.
            do
            {
                
                foreach (var type in types)
                {
                    var rows = response.GetRows(type);
                    var count = 0;
                    foreach (var row in rows.ToArray())
                    {
                        // Only detached rows are written. A row the tracker already holds in any
                        // other state is detached without being saved.
                        var existing = Context.Entry(row);
                        count++;
                        
                        if (existing.State == EntityState.Detached) // add/update
                        {
                            int result;
                            while (await ResolveUniqueKeyConstraintAsync(row, response, cancellationToken))
                                ;
                            
                            try
                            {
                                await UpdateSyncRowAsync(row,cancellationToken);
                                // Passing false keeps entry states after the save, so a catch can
                                // resolve the clash and save again. AcceptAllChanges below
                                // finishes the row.
                                result = await Context.SaveChangesAsync(false, cancellationToken);
                            }
                            catch (SqlException ex) when (ex.Number == 2601 || ex.Number==2627)
                            {
                                // unique key or primary key
                                await ResolveUniqueKeyConstraintAsync(row, response, cancellationToken);
                                // A second failure here propagates and the transaction is not
                                // committed.
                                result = await Context.SaveChangesAsync(false, cancellationToken);
                            }
                            catch (DbUpdateException ex) when (ex.InnerException is SqlException se && (se.Number == 2601 || se.Number==2627) )
                            {
                                // A duplicate key wrapped by EF is settled on the entry itself: it
                                // is either detached or marked Modified before the retry.
                                await ResolvePrimaryKeyConstraintAsync(existing, cancellationToken);
                                result = await Context.SaveChangesAsync(false, cancellationToken);
                            }
                            // Marks saved entries Unchanged so the next row's save does not repeat
                            // them.
                            Context.ChangeTracker.AcceptAllChanges();
                        }
                        else if (existing.State == EntityState.Deleted)
                        {
                            existing.State = EntityState.Detached;
                        }
                        else
                        {
                            existing.State = EntityState.Detached;
                        }
                    }
                }
                // Each tombstone is applied and saved separately.
                var stones = response.Tombstones.ToArray();
                for (var i = 0; i < stones.Length; i++)
                {
                    var tombstone = stones[i];
                    
                    var tombstoneEntry = Context.Entry(tombstone);
                    var key = tombstoneEntry.GetPropertyValues(tombstoneEntry.Metadata.FindPrimaryKey().Properties).First().ToString();
                    // The target row is removed and the remote tombstone is stored, so the
                    // deletion is passed on to later syncs.
                    await DeleteSyncRowAsync(tombstone, cancellationToken);
                    
                    // DetectChanges brings the tracker up to date before modified entries are
                    // filtered.
                    Context.ChangeTracker.DetectChanges();
                    
                    // In the tombstone's table, a modified entry is kept only when both change
                    // fields changed and Id did not. All others are detached, so this save writes
                    // only the delete, the tombstone and those stamp updates.
                    foreach (var entry in Context.ChangeTracker.Entries().Where(e=>e.Entity is EntitySync && e.State == EntityState.Modified && e.Metadata.GetTableName()==tombstone.TableName).ToArray())
                    {
                        if (entry.Property("LastChangeOrigin").IsModified && entry.Property("LastChangeDate").IsModified &&
                            entry.Property("Id").IsModified == false) continue;
                        entry.State = EntityState.Detached;
                        
                    }
                    
                    
                    await Context.SaveChangesAsync(false, cancellationToken);
                    Context.ChangeTracker.AcceptAllChanges();
                }

                complete = true;
            } while (complete == false);

            
            
            // record the new watermark
            foreach (var type in types)
                await UpdateSyncStateAsync(remoteOrigin, Context.Model.FindEntityType(type).GetTableName(), response.GetRows(type).Cast<EntitySync>(), cancellationToken);
            // Row watermarks are saved before tombstone watermarks are looked up. The lookups
            // query the database, and an unsaved new state would not be found, so a second state
            // row would be added.
            await Context.SaveChangesAsync(false, cancellationToken);
            Context.ChangeTracker.AcceptAllChanges();
            await UpdateSyncStateAsync(remoteOrigin, response.Tombstones, cancellationToken);
            // The state with no table and no change origin holds the identity counter for this
            // remote origin. Example: LastIdentity 40 plus response.Identity 5 gives 45.
            var state = await Context.Set<EntitySyncState>().Where(e => e.LastSyncOrigin == remoteOrigin && e.TableName == null && e.LastChangeOrigin == null).FirstOrDefaultAsync(cancellationToken);
            if (state == null)
                Context.Add(state = new EntitySyncState {LastSyncOrigin = remoteOrigin});
            state.LastIdentity += response.Identity;
            
            await Context.SaveChangesAsync(false, cancellationToken);
            Context.ChangeTracker.AcceptAllChanges();
            
            // The test holds whenever a transaction was started, so the rows, tombstones and
            // states are committed together.
            if (transaction is IDbContextTransaction)  await transaction.CommitAsync();

            
        }
        
        #endregion
        
       
        /// <summary>
        /// Nulls every navigation, both references and collections, through the CLR property of the
        /// same name, so each row is attached alone.
        /// </summary>
        public void ClearNavigations(EntitySyncData response)
        {
            var types = response.GetEntityTypes();
            foreach(var type in types)
            {
                var navigations = Context.Model.FindEntityType(type)
                                         .GetNavigations()
                                         .Select(n => type.GetProperty(n.Name)).ToArray();
                foreach (var row in response.GetRows(type))
                    foreach (var n in navigations)
                        n.SetValue(row, null);
            }
            
        }

 
        /// <summary>
        /// Lists the current values of all indexed properties, each property once, joined by
        /// commas.
        /// </summary>
        string GetIndexInfo(EntityEntry entry)
        {
            return string.Join(", ",entry.Metadata.GetIndexes().SelectMany(i=>i.Properties).Distinct().Select(p=>entry.CurrentValues[p]));
        }

        /// <summary>
        /// Joins the current primary key values; for example, a key (3, "x") gives "3, x".
        /// </summary>
        string GetKeyInfo(EntityEntry entry)
        {
            return string.Join(", ", entry.Metadata.FindPrimaryKey().Properties.Select(p=>entry.CurrentValues[p]));
        }
    }
}
