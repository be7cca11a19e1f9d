using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework.ExceptionProcessing;
using Platform.Logging;

namespace Platform.EntityFramework.Synchronisation;

public static class DbContextExtensions
{
    /// <summary>
    /// The generic method is found by its name string, so renaming GetSyncChangesAsync or changing
    /// its static, non-public form makes this null, and CreateSyncResponseAsync fails when it
    /// invokes it.
    /// </summary>
    private static MethodInfo GetSyncChangesAsyncMethodInfo = typeof(DbContextExtensions).GetMethod("GetSyncChangesAsync", BindingFlags.Static | BindingFlags.NonPublic)!;

    public static async Task<SyncHistory[]> CreateSyncRequestAsync(this DbContext context, string source, CancellationToken cancellationToken)
    {
        // These are the per-table, per-origin high-water marks of changes this copy has already
        // received from source. The other side uses them to work out what to send back.
        return await context.Set<SyncHistory>().AsQueryable().Where(s => s.LastSyncOrigin == source).ToArrayAsync(cancellationToken);
    }

    private static async Task GetSyncChangesAsync<TEntity>(this DbContext context, string target, SyncHistory[] request, List<object> changes, CancellationToken cancellationToken)
        where TEntity : class, ISyncState
    {
        string tableName = context.Model.FindEntityType(typeof(TEntity))!.GetTableName()!;
        IQueryable<TEntity> query = context.Set<TEntity>().AsNoTracking();
        // Rows with no origin are never sent, and neither are rows whose last change came from the
        // requester itself, so a change is not echoed back to where it was made.
        query = query.Where(e => e.LastChangeOrigin != null && e.LastChangeOrigin != target);
        // Each history row narrows the query for its origin. For that origin, only rows changed
        // after the recorded date are sent, while rows from other origins pass through. With no
        // history for a table, every row not from target is sent.
        foreach (SyncHistory history in request.Where(e => e.TableName == tableName))
        {
            query = query.Where(e => e.LastChangeOrigin != history.LastChangeOrigin ||
                                     e.LastChangeOrigin == history.LastChangeOrigin && e.LastChangeDate > history.LastChangeDate);
        }

        await foreach (TEntity entity in query.AsAsyncEnumerable())
        {
            // The row version is cleared so the receiving side never uses this copy's version in
            // its own concurrency checks.
            if (entity is IEntityWithTimeStamp timestamp)
                timestamp.Timestamp = null!;
            changes.Add(entity);
        }
    }

    public static async Task<object[]> CreateSyncResponseAsync(this DbContext context, string target, SyncHistory[] request, CancellationToken cancellationToken)
    {
        List<object> changes = new List<object>();
        foreach (IEntityType entityType in context.Model.GetEntityTypes())
        {
            // Only entity types that implement ISyncState take part in sync. All changes from
            // every table are collected into one flat list.
            if (typeof(ISyncState).IsAssignableFrom(entityType.ClrType))
            {
                // We need to do this without an explicit cast as we don't know our TEntity type here
                Task task = (Task)GetSyncChangesAsyncMethodInfo.MakeGenericMethod(entityType.ClrType).Invoke(null, new object[] { context, target, request, changes, cancellationToken })!;
                await task;
            }
        }

        return changes.ToArray();
    }

    public static async Task ProcessSyncResponseAsync(this DbContext context, string source, SyncHistory[] request, object[] response, ILogger? logger, CancellationToken cancellationToken)
    {
        try
        {
            await context.SaveChangesWithErrorRecovery(source, response, logger, cancellationToken);
        }
        catch (Exception e)
        {
            logger.Warning(e, "Sync Failed");
            throw;
        }
    }

    private static async Task SaveChangesWithErrorRecovery(this DbContext context, string source, object[] response, ILogger? logger, CancellationToken cancellationToken)
    {
        // Assume we need to process each item, even if this is slightly less efficient for data already in sync, this would only be in error
        foreach (ISyncState remote in response.OfType<ISyncState>())
        {
            await context.ProcessSyncResponseEntityAsync(remote, cancellationToken);
        }
        // History is updated in the same context before saving, so the new high-water marks are
        // committed atomically with the data. If the save fails, they do not advance.
        await context.UpdateSyncHistoryAsync(source, response, cancellationToken);

        // Key-change commands gathered by unique-index resolution persist across retries. Each
        // attempt replays all of them in a new transaction before SaveChanges.
        List<SqlCommand> commands = new List<SqlCommand>();
        // The loop retries until one save commits. Each handled conflict type changes entry states
        // and then loops again, and any other exception propagates to the caller.
        while (true)
        {
            try
            {
                using IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(cancellationToken);

                foreach (SqlCommand command in commands)
                {
                    int count = await context.Database.ExecuteSqlRawAsync(command.Sql, command.Parameters, cancellationToken);
                    // A key change must hit exactly one row. Zero means the local row moved or
                    // vanished since the conflict was read, so it is treated as a concurrency
                    // conflict on that entry.
                    if (count != 1)
                    {
                        throw new DbUpdateConcurrencyException($"Concurrency Exception while changing primary key. Expected to update 1 row but updated {count} rows",
                                                               new[] { (IUpdateEntry)command.Entry.GetInfrastructure() });
                    }
                }

                await context.SaveChangesAsync(true, cancellationToken);
                transaction.Commit();
                return;
            }

            catch (DbUpdateUniqueIndexException unique)
            {
                foreach (DbUpdateExceptionError error in unique.GetExceptionErrors().Where(e => e.Entry != null))
                {
                    await ResolveUniqueKeyConstraintAsync(error.Entry!, error.ConflictingIndex, response, commands, logger, cancellationToken);
                }
            }

            catch (DbUpdateUniqueConstraintException unique)
            {
                // Race condition where another context might be trying to update an entity we are updating.
                // Check to see if the primary key (id) is a duplicate.
                foreach (DbUpdateExceptionError error in unique.GetExceptionErrors().Where(e => e.Entry != null))
                {
                    await ResolvePrimaryKeyConstraintAsync(error.Entry!, logger, cancellationToken);
                }
            }

            catch (DbUpdateReferenceConstraintException foreign)
            {
                // Race condition where another context might be trying to update an entity we are updating.
                foreach (EntityEntry entry in foreign.Entries.ToArray())
                {
                    ResolveForeignKeyConstraint(entry, source, logger, cancellationToken);
                }
            }

            catch (DbUpdateConcurrencyException concurrency)
            {
                foreach (EntityEntry entry in concurrency.Entries.ToArray())
                {
                    await ResolveConcurrencyExceptionAsync(entry, logger, cancellationToken);
                }
            }
        }
    }
    
    private static async Task ProcessSyncResponseEntityAsync(this DbContext context, ISyncState remote, CancellationToken cancellationToken)
    {
        EntityEntry<ISyncState> entry = context.Entry(remote);
        IEntityWithTimeStamp? timestamp = remote as IEntityWithTimeStamp;
        PropertyValues? values = await entry.GetDatabaseValuesAsync(cancellationToken);
        // There is no local row, so the remote row is inserted. The timestamp is cleared so the
        // database assigns its own.
        if (values == null)
        {
            if (timestamp != null) timestamp.Timestamp = null!;
            entry.State = EntityState.Added;

            return;
        }

        DateTimeOffset localChangeDate = (DateTimeOffset)values[nameof(ISyncState.LastChangeDate)]!;
        string localChangeOrigin = (string)values[nameof(ISyncState.LastChangeOrigin)]!;
        // The newer change wins. On equal dates the greater origin string wins, so both sides pick
        // the same winner. If the remote does not win, the entry is left detached and is not
        // saved.
        if (remote.LastChangeDate > localChangeDate ||
            remote.LastChangeDate == localChangeDate && string.Compare(remote.LastChangeOrigin, localChangeOrigin) > 0)
        {
            // The local row version is used so the update's concurrency check compares against the
            // row as it currently is.
            if (timestamp != null) timestamp.Timestamp = (byte[])values[nameof(IEntityWithTimeStamp.Timestamp)]!;
            entry.State = EntityState.Modified;
        }
    }

    private static async Task UpdateSyncHistoryAsync(this DbContext context, string source, IEnumerable<object> response, CancellationToken cancellationToken)
    {
        IEnumerable<IGrouping<(string LastChangeOrigin, string TableName), ISyncState>> groups = response
            .OfType<ISyncState>().GroupBy(e => (LastChangeOrigin: e.LastChangeOrigin!, TableName: context.Model.FindEntityType(e.GetType())!.GetTableName()!))
            .Where(e => e.Key.LastChangeOrigin != null);
        foreach (IGrouping<(string LastChangeOrigin, string TableName), ISyncState> group in groups)
        {
            string tablename = group.Key.TableName!;
            string origin = group.Key.LastChangeOrigin!;
            SyncHistory? history = await context.Set<SyncHistory>().AsQueryable()
                .FirstOrDefaultAsync(s => s.LastSyncOrigin == source && s.LastChangeOrigin == origin && s.TableName == tablename, cancellationToken);
            if (history == null)
                context.Add(history = new SyncHistory { LastSyncOrigin = source, LastChangeOrigin = origin, TableName = tablename });
            DateTimeOffset max = group.Max(e => e.LastChangeDate);
            // The history only moves forward. An older batch never lowers the recorded date.
            if (max > history.LastChangeDate) history.LastChangeDate = max;
        }
    }

    private static async Task ResolvePrimaryKeyConstraintAsync(this EntityEntry entry, ILogger? logger, CancellationToken cancellationToken)
    {
        DateTimeOffset entityDate = (DateTimeOffset)entry.CurrentValues[nameof(ISyncState.LastChangeDate)]!;
        string entityOrigin = (string)entry.CurrentValues[nameof(ISyncState.LastChangeOrigin)]!;
        string key = "{" + string.Join(", ", entry.GetPropertyValues(entry.Metadata.FindPrimaryKey()!.Properties)) + "}";
        PropertyValues? propertyValues = await entry.GetDatabaseValuesAsync(cancellationToken);
        DateTimeOffset localDate = (DateTimeOffset)propertyValues![nameof(ISyncState.LastChangeDate)]!;
        string localOrigin = (string)propertyValues![nameof(ISyncState.LastChangeOrigin)]!;

        // Equal dates always keep the local row, whichever origin is greater.
        bool forceRevert = localDate >= entityDate
                           || localDate == entityDate && string.Compare(localOrigin, entityOrigin) > 0;
        if (forceRevert)
        {
            logger?.Debug($"Resolve Primary Key Use Local {key} {entry.Metadata.Name} local {localOrigin}:{localDate} >= remote {entityOrigin}:{entityDate}");
            // Unchanged drops the remote insert, so the row already present locally stays.
            entry.State = EntityState.Unchanged;
        }
        else
        {
            logger?.Debug($"Resolve Primary Key Use Remote {key} {entry.Metadata.Name} local {localOrigin}:{localDate} < remote {entityOrigin}:{entityDate}");
            entry.State = EntityState.Modified;
        }
    }
    
    private static void ResolveForeignKeyConstraint(this EntityEntry entry, string source, ILogger? logger, CancellationToken cancellationToken)
    {
        ISyncState entity = (entry.Entity as ISyncState)!;

        logger?.Debug($"Resolve Foreign Key Ignore Remote {entity.Id} {entry.Metadata.Name}");
        // The remote row is skipped for this attempt. Marking it Unchanged stops SaveChanges from
        // writing it.
        entry.State = EntityState.Unchanged;
        // The history of its origin and table is held back to just before it, so the next sync
        // sends it again.
        string tableName = entry.Metadata.GetTableName()!;
        foreach (SyncHistory history in entry.Context.ChangeTracker.Entries<SyncHistory>().Select(e => e.Entity)
                     .Where(h => h.LastSyncOrigin == source && h.LastChangeOrigin == entity.LastChangeOrigin && h.TableName == tableName && h.LastChangeDate >= entity.LastChangeDate))
        {
            history.LastChangeDate = entity.LastChangeDate.AddTicks(-1);
        }
    }
    
    private static async Task ResolveUniqueKeyConstraintAsync(this EntityEntry entry, IIndex index, object[] response, List<SqlCommand> commands, ILogger? logger, CancellationToken cancellationToken)
    {
        DbContext context = entry.Context;
        ISyncState entity = (entry.Entity as ISyncState)!;
        object?[] key = entry.GetUniqueKeyValues(index);
        object conflict = await context.SearchAsync(index, key, cancellationToken);
        // If no conflicting row is found, nothing is changed for this entry before the retry.
        if (conflict is not ISyncState state) return;
        if (state.LastChangeDate > entity.LastChangeDate
            || state.LastChangeDate == entity.LastChangeDate
            && string.Compare(state.LastChangeOrigin, entity.LastChangeOrigin) > 0)
        {
            logger.Debug($"Resolve Unique Key Use Local {entity.GetType().Name} {entity.Id} local {state.LastChangeOrigin}:{state.LastChangeDate} >= remote {entity.LastChangeOrigin}:{entity.LastChangeDate}");
            // The local row wins. The remote entity takes the local key, and the remote rows
            // referencing it are repointed.
            entry.CascadeUseLocal(state, response);
        }
        else
        {
            logger.Debug($"Resolve Unique Key Use Remote {entity.GetType().Name} {entity.Id} local {state.LastChangeOrigin}:{state.LastChangeDate} < remote {entity.LastChangeOrigin}:{entity.LastChangeDate}");
            // The remote row wins. The local row's key is rewritten to the remote key by a queued
            // command.
            entry.CascadeUseRemote(state, commands, cancellationToken);
        }
    }

    private static void CascadeUseRemote(this EntityEntry remoteEntry, ISyncState conflict, List<SqlCommand> commands, CancellationToken cancellationToken)
    {
        // We are changing the primary id of the conflict, and we need to update any entities that are referencing this with a foreign key.
        string table = remoteEntry.Metadata.GetTableName()!;
        IReadOnlyList<IProperty> properties = remoteEntry.Metadata.FindPrimaryKey()!.Properties;
        StoreObjectIdentifier store = StoreObjectIdentifier.Table(table, remoteEntry.Metadata.GetSchema());
        // Parameter names are built from column names with new and old prefixes, so one command
        // can carry both keys of a composite key.
        string update = string.Join(", ", properties.Select(p => $"[{p.GetColumnName(store)}] = @new{p.GetColumnName(store)}"));
        string where = string.Join(" AND ", properties.Select(p => $"[{p.GetColumnName(store)}] = @old{p.GetColumnName(store)}"));
        EntityEntry<ISyncState> localEntry = remoteEntry.Context.Entry(conflict);
        string? schema = remoteEntry.Metadata.GetSchema();
        string qualifiedTable = schema == null ? $"[{table}]" : $"[{schema}].[{table}]";

        // Modified makes SaveChanges update the row after the queued command has given it the
        // remote key.
        remoteEntry.State = EntityState.Modified;
        commands.Add(new SqlCommand
        {
            Entry = localEntry,
            Sql = $"UPDATE {qualifiedTable} SET {update} WHERE {where}",
            Parameters = properties.SelectMany(p => new SqlParameter[]
            {
                new SqlParameter("new" + p.GetColumnName(store), remoteEntry.CurrentValues[p]),
                new SqlParameter("old" + p.GetColumnName(store), localEntry.CurrentValues[p])
            }).ToArray()
        });
    }

    private static void CascadeUseLocal(this EntityEntry entry, ISyncState conflict, object[] response)
    {
        // We are changing the primary id of the conflict, and we need to update any entities that are referencing this with a foreign key.
        // At the time this was called no changes should have been made, so we don't need to do any fix ups of the entity values
        DbContext context = entry.Context;
        ISyncState entity = (entry.Entity as ISyncState)!;
        Guid remoteId = conflict.Id;
        Guid localId = entity.Id;
        
        // Use the local version of the remote object
        entity.Id = remoteId;
        // Unchanged means the local row keeps its values and nothing is written for this entity.
        entry.State = EntityState.Unchanged;

        // Let the referencing entity know we will be using the remoteId for the entity
        entry = context.Entry(conflict);
        
        // Changing the entity key is OK, changing the foreign referencing key is not, since the local state has not changed. 
        // Check all foreign keys and if they match the localId we are changing, we need to change that field too
        foreach (IForeignKey foreignKey in entry.Metadata.GetReferencingForeignKeys())
        {
            // A foreign key may be multiple fields, all referencing one primary index
            IReadOnlyList<IProperty> properties = foreignKey.Properties;
                        
            // We should have at least one property with the referenced entity type
            Type referencingEntityType = properties.First().DeclaringEntityType.ClrType;

            // Find all references, and change values
            foreach (EntityEntry referencingEntry in response.Where(e => e.GetType() == referencingEntityType).Select(e => context.Entry(e)))
            {
                // Only a single value is compared, so only foreign keys of one column that point
                // at the old id are rewritten.
                if (!referencingEntry.HasPropertyValues(properties, new object[] { localId }))
                    continue;
                
                // We need to update this entity, so just assign the remoteId
                referencingEntry.SetPropertyValues(properties, new object[] { remoteId });
            }
        }
    }

    private static async Task ResolveConcurrencyExceptionAsync(this EntityEntry entry, ILogger? logger, CancellationToken cancellationToken)
    {
        ISyncState? entity = entry.Entity as ISyncState;

        // Refresh the values by reparsing remote changes onto query
        PropertyValues? propertyValues = await entry.GetDatabaseValuesAsync(cancellationToken);
        if (propertyValues == null)
        {
            // There is no local row any more, so the remote row is inserted.
            entry.State = EntityState.Added;
            return;
        }
        DateTimeOffset localDate = (DateTimeOffset)propertyValues![nameof(ISyncState.LastChangeDate)]!;
        string localOrigin = (string)propertyValues![nameof(ISyncState.LastChangeOrigin)]!;

        // Handle just the conflict entry, this will save the local content over the remote content
        if (localDate > entity!.LastChangeDate
            || localDate == entity.LastChangeDate && string.Compare(localOrigin, entity.LastChangeOrigin) > 0)
        {
            logger.Debug($"Resolve concurrency using local entry for {entry.Metadata.Name} {entity.Id}");
            entry.State = EntityState.Unchanged;
            return;
        }

        switch (entry.State)
        {
            case EntityState.Deleted:
            {
                // As we are updating entities this means we have probably deleted and entity and this will complete the process
                logger.Debug($"Resolve concurrency ignore deleted remote entry {entry.Metadata.Name} {entity.Id}");
                // The delete is abandoned when the remote change is the newer one.
                entry.State = EntityState.Unchanged;
                break;
            }

            case EntityState.Modified:
            {
                // We don't want to overwrite our local values with the remote values, so we need to update the current state
                // with the remote states
                logger.Debug($"Resolve concurrency using changed remote entry for {entry.Metadata.Name} {entity.Id}");
                PropertyValues? database = await entry.GetDatabaseValuesAsync(cancellationToken);
                // Setting original values to the current database values makes the next save's
                // concurrency check match, so the remote values overwrite the row.
                entry.OriginalValues.SetValues(database!);
                break;
            }

            case EntityState.Added:
            {
                // As we are updating entities this means we have probably added and entity and this will complete the process
                logger.Debug($"Resolve concurrency using added remote entry for {entry.Metadata.Name} {entity.Id}");
                // The row already exists, so the insert becomes an update with the remote values.
                entry.State = EntityState.Modified; // Revert to changed remote rather than database value
                break;
            }
        }
    }

    /// <summary>
    /// This holds a key-rewrite statement with its parameters, and the entry it reports against if
    /// the row count is wrong.
    /// </summary>
    private class SqlCommand
    {
        public string Sql { get; set; } = null!;
        public SqlParameter[] Parameters { get; set; } = null!;
        public EntityEntry Entry { get; set; } = null!;
    }
}
