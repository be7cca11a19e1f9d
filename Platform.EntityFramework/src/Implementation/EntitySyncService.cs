using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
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

namespace Platform.EntityFramework.Implementation
{
    public class EntitySyncService : IEntitySyncService
    {
        private static readonly MethodInfo GetSyncChangesAsyncMethodInfo;
        private readonly ILogger Logger;

        // ReSharper disable once PossibleNullReferenceException
        static EntitySyncService() => GetSyncChangesAsyncMethodInfo = typeof(EntitySyncService).GetMethod(name: nameof(GetSyncChangesAsync), bindingAttr: BindingFlags.Static | BindingFlags.NonPublic);

        public EntitySyncService(ILogger<EntitySyncService> logger) => Logger = logger;

        public void ClearNavigations(DatabaseContext context, EntitySyncData response)
        {
            foreach (Type type in response.GetEntityTypes())
            {
                PropertyInfo[] navigations = context.Model.FindEntityType(type: type)
                                                    .GetNavigations()
                                                    .Select(selector: n => type.GetProperty(name: n.Name))
                                                    .ToArray();

                foreach (EntitySync row in response.GetRows(entityType: type))
                {
                    foreach (PropertyInfo navigation in navigations)
                    {
                        navigation.SetValue(obj: row, value: null);
                    }
                }
            }
        }

        private string GetIndexInfo(EntityEntry entry) => string.Join(separator: ", ", values: entry.Metadata.GetIndexes()
                                                                                                   .SelectMany(selector: i => i.Properties)
                                                                                                   .Distinct()
                                                                                                   .Select(selector: p => entry.CurrentValues[property: p]));

        private string GetKeyInfo(EntityEntry entry) => string.Join(separator: ", ", values: entry.Metadata.FindPrimaryKey()
                                                                                                  .Properties
                                                                                                  .Select(selector: p => entry.CurrentValues[property: p]));

        private async Task<IEnumerable<EntitySync>> GetUniqueKeyViolationsGenericAsync<TEntity>(DbContext context, TEntity entity, CancellationToken cancellationToken) where TEntity : EntitySync
        {
            IEntityType entityType = context.Model.FindEntityType(type: typeof(TEntity));
            EntityEntry<TEntity> entry = context.Entry(entity: entity);

            List<EntitySync> results = new();

            foreach (IIndex index in entityType.GetIndexes()
                                               .Where(predicate: i => i.IsUnique))
            {
                TEntity found = await context.Set<TEntity>()
                                             .AsNoTracking()
                                             .Where(index.Properties,
                                                    values: index.Properties.Select(selector: p => entry.CurrentValues[property: p]))
                                             .FirstOrDefaultAsync(cancellationToken: cancellationToken);

                if (found != null && found.Id != entity.Id) results.Add(item: found);
            }

            return results;
        }

        private Task<IEnumerable<EntitySync>> GetUniqueKeyViolationsAsync(DbContext context, EntitySync entity, CancellationToken cancellationToken)
        {
            MethodInfo? method = GetType().GetMethod(name: nameof(GetUniqueKeyViolationsGenericAsync),
                                                    bindingAttr: BindingFlags.Instance | BindingFlags.NonPublic)!;
            MethodInfo generic = method.MakeGenericMethod(entity.GetType());

            return (Task<IEnumerable<EntitySync>>) generic.Invoke(obj: this, parameters: new object[]
                                                                                         {
                                                                                             context, entity, cancellationToken
                                                                                         })!;
        }

        private async Task CascadeUseRemoteAsync(DbContext context, EntitySync row, EntitySync violation, CancellationToken cancellationToken)
        {
            EntityEntry<EntitySync> violationEntry = context.Entry(entity: violation);
            EntityEntry<EntitySync> rowEntry = context.Entry(entity: row);
            object[] keyValues = rowEntry.GetPropertyValues(properties: rowEntry.Metadata.FindPrimaryKey()
                                                                        .Properties);

            violationEntry.State = EntityState.Detached;
            rowEntry.State = EntityState.Detached;

            await violationEntry.ChangePrimaryKeyAsync(values: keyValues,
                                                       cancellationToken: cancellationToken);
        }

        private void CascadeUseLocal(DatabaseContext context, EntitySync row, EntitySync violation, EntitySyncData data, CancellationToken cancellationToken)
        {
            Guid violationId = violation.Id;
            Guid rowId = row.Id;

            row.Id = violation.Id;

            EntityEntry<EntitySync> violationEntry = context.Entry(entity: violation);

            violationEntry.State = EntityState.Detached;

            IEnumerable<IForeignKey> foreignKeys = violationEntry.Metadata.GetReferencingForeignKeys();

            foreach (IForeignKey foreignKey in foreignKeys)
            {
                IReadOnlyList<IProperty> properties = foreignKey.Properties;
                IEnumerable<EntitySync>  rows       = data.GetRows(entityType: properties.First()
                                                                                          .DeclaringEntityType.ClrType);

                foreach (EntitySync? childRow in rows)
                {
                    EntityEntry<EntitySync> childEntry = context.Entry(entity: childRow);

                    if (childEntry.HasPropertyValues(properties: properties,
                                                     values: new object[] { rowId }))
                    {
                        childEntry.SetPropertyValues(properties: properties,
                                                     values: new object[] { violationId });
                    }

                    childEntry.State = EntityState.Detached;
                }
            }
        }

        private async Task<bool> ResolveUniqueKeyConstraintAsync(DatabaseContext context, EntitySync row, EntitySyncData data, CancellationToken cancellationToken)
        {
            IEnumerable<EntitySync> entities = await GetUniqueKeyViolationsAsync(context: context,
                                                                                 entity: row,
                                                                                 cancellationToken: cancellationToken);

            foreach (EntitySync entity in entities)
            {
                if (entity.LastChangeDate > row.LastChangeDate
                 || (entity.LastChangeDate == row.LastChangeDate
                  && string.Compare(strA: entity.LastChangeOrigin,
                                    strB: row.LastChangeOrigin) > 0))
                {
                    Logger.Debug(message: $"Resolve Unique Key Use Local {row.GetType().Name} "
                                        + $"{row.Id} "
                                        + $"local {entity.LastChangeOrigin}:{entity.LastChangeDate} >= "
                                        + $"remote {row.LastChangeOrigin}:{row.LastChangeDate}");

                    CascadeUseLocal(context: context,
                                    row: row,
                                    violation: entity,
                                    data: data,
                                    cancellationToken: cancellationToken);
                }
                else
                {
                    Logger.Debug(message: $"Resolve Unique Key Use Remote {row.GetType().Name} "
                                        + $"{row.Id} "
                                        + $"local {entity.LastChangeOrigin}:{entity.LastChangeDate} < "
                                        + $"remote {row.LastChangeOrigin}:{row.LastChangeDate}");

                    await CascadeUseRemoteAsync(context: context,
                                                row: row,
                                                violation: entity,
                                                cancellationToken: cancellationToken);
                }
            }

            return false;
        }

        private async Task<bool> ResolvePrimaryKeyConstraintAsync(EntityEntry entry, CancellationToken cancellationToken)
        {
            DateTimeOffset rowDate   = (DateTimeOffset) entry.CurrentValues[propertyName: "LastChangeDate"];
            string         rowOrigin = (string) entry.CurrentValues[propertyName: "LastChangeOrigin"];

            string? key = $"{{{string.Join(separator: ", ", values: entry.GetPropertyValues(properties: entry.Metadata.FindPrimaryKey().Properties))}}}";
            var     databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken: cancellationToken);

            var localDate   = (DateTimeOffset) databaseValues["LastChangeDate"];
            var localOrigin = (string) databaseValues["LastChangeOrigin"];
            
            if (localDate >= rowDate
             || (localDate == rowDate
              && string.Compare(strA: localOrigin,
                                strB: rowOrigin) > 0))
            {
                Logger.Debug(message: $"Resolve Primary Key Use Local {key} {entry.Metadata.Name} "
                                    + $"local {localOrigin}:{localDate} >= "
                                    + $"remote {rowOrigin}:{rowDate}");

                entry.State = EntityState.Detached;

                return true;
            }
            else
            {
                Logger.Debug(message: $"Resolve Primary Key Use Remote {key} {entry.Metadata.Name} "
                                    + $"local {localOrigin}:{localDate} < "
                                    + $"remote {rowOrigin}:{rowDate}");

                entry.State = EntityState.Modified;

                return true;
            }
        }

        private Task<bool> ResolveForeignKeyConstraintAsync(EntityEntry entry, string constraint, string table, string column, CancellationToken cancellationToken)
        {
            EntitySync? entity = entry.Entity as EntitySync;

            Logger.Debug(message: $"Resolve Foreign Key Ignore Remote {entity.Id} {entry.Metadata.Name}");

            entry.State = EntityState.Detached;

            return Task.FromResult(result: true);
        }

        private static async Task<IEnumerable> GetSyncChangesAsync<TEntity>(DbContext context, EntitySyncState[] states, CancellationToken cancellationToken) 
            where TEntity : EntitySync
        {
            string name = context.Model.FindEntityType(type: typeof(TEntity))!
                                 .GetTableName()!;

            IQueryable<TEntity> queryable = context.Set<TEntity>()
                                                   .AsNoTracking()
                                                   .AsQueryable();

            foreach (EntitySyncState? state in states.Where(predicate: e => e.TableName == name))
            {
                queryable = queryable.Where(predicate: e => e.LastChangeOrigin != state.LastChangeOrigin
                                                   || (e.LastChangeOrigin == state.LastChangeOrigin
                                                    && e.LastChangeDate > state.LastChangeDate));
            }

            TEntity[] rows = await queryable.ToArrayAsync(cancellationToken: cancellationToken);

            foreach (TEntity row in rows) row.Timestamp = null;

            foreach (INavigation navigation in context.Model.FindEntityType(type: typeof(TEntity))!
                                                      .GetNavigations()
                                                      .Where(predicate: n => n.IsCollection))
            foreach (TEntity row in rows)
            {
                row.SetPropertyValue(propertyName: navigation.Name,
                                     value: null);
            }

            return rows;
        }

        private async Task<EntityTombstone[]> GetSyncTombstonesAsync(DatabaseContext context,
                                                                     string             tableName,
                                                                     EntitySyncState[]  states,
                                                                     CancellationToken  cancellationToken)
        {
            IQueryable<EntityTombstone> queryable = context.Set<EntityTombstone>()
                                                           .AsNoTracking()
                                                           .Where(predicate: e => e.TableName == tableName);

            foreach (EntitySyncState? state in states.Where(predicate: e => e.TableName == tableName))
            {
                queryable = queryable.Where(predicate: e => e.LastChangeOrigin != state.LastChangeOrigin
                                                   || (e.LastChangeOrigin == state.LastChangeOrigin
                                                    && e.LastChangeDate > state.LastChangeDate));
            }

            return await queryable.ToArrayAsync(cancellationToken: cancellationToken);
        }

        private async Task UpdateSyncRowAsync(DatabaseContext context,
                                              EntitySync       remote,
                                              CancellationToken cancellationToken)
        {
            EntityEntry<EntitySync> entry = context.Entry(entity: remote);
            PropertyValues?         local = await entry.GetDatabaseValuesAsync(cancellationToken: cancellationToken);

            // If unseen download it
            if (local is null)
            {
                remote.Timestamp = null;
                entry.State      = EntityState.Added;

                return;
            }

            // If seen do not download unless remote entity LAST has greater LastChange<Date|Origin>
            DateTimeOffset localChangeDate    = (DateTimeOffset) local["LastChangeDate"];
            string         localChangeOrigin = (string) local["LastChangeOrigin"];

            if (remote.LastChangeDate > localChangeDate
             || (remote.LastChangeDate == localChangeDate
              && string.Compare(strA: remote.LastChangeOrigin,
                                strB: localChangeOrigin) > 0))
            {
                remote.Timestamp = (byte[]) local["Timestamp"];
                entry.State      = EntityState.Modified;
            }
        }

        private async Task DeleteSyncRowAsync(DatabaseContext context, EntityTombstone item, CancellationToken cancellationToken)
        {
            Type? type = context.Model.GetEntityTypes()
                                .FirstOrDefault(predicate: e => e.GetTableName() == item.TableName)?
                                .ClrType;

            if (type == null) return;

            object? found = await context.FindAsync(entityType: type,
                                                    keyValues: new object[] { item.Id },
                                                    cancellationToken: cancellationToken);

            if (found != null) context.Remove(entity: found);

            context.Add(entity: item);
        }

        private async Task UpdateSyncStateAsync(DatabaseContext context,
                                                string origin,
                                                string tableName,
                                                IEnumerable<EntitySync> rows,
                                                CancellationToken cancellationToken)
        {
            foreach (IGrouping<string, EntitySync> group in rows.GroupBy(keySelector: e => e.LastChangeOrigin))
            {
                EntitySyncState? state = await context.Set<EntitySyncState>()
                                                      .FirstOrDefaultAsync(predicate: s => s.LastSyncOrigin == origin
                                                                                        && s.LastChangeOrigin == group.Key
                                                                                        && s.TableName == tableName,
                                                                           cancellationToken: cancellationToken);

                if (state == null)
                {
                    state = new EntitySyncState
                    {
                        LastSyncOrigin   = origin,
                        TableName        = tableName,
                        LastChangeOrigin = group.Key
                    };

                    context.Add(entity: state);
                }

                DateTimeOffset date = group.Max(selector: e => e.LastChangeDate);

                if (date > state.LastChangeDate) state.LastChangeDate = date;
            }
        }

        private async Task UpdateSyncStateAsync(DatabaseContext context,
                                                string origin,
                                                IEnumerable<EntityTombstone> rows,
                                                CancellationToken cancellationToken)
        {
            foreach (IGrouping<(string LastChangeOrigin, string TableName), EntityTombstone> group in rows.GroupBy(keySelector: t => (t.LastChangeOrigin, t.TableName)))
            {
                EntitySyncState? state = await context.Set<EntitySyncState>()
                                                      .FirstOrDefaultAsync(predicate: s => s.LastSyncOrigin == origin
                                                                                        && s.LastChangeOrigin == group.Key.LastChangeOrigin
                                                                                        && s.TableName == group.Key.TableName,
                                                                           cancellationToken: cancellationToken);

                if (state == null)
                {
                    state = new EntitySyncState
                    {
                        LastSyncOrigin   = origin,
                        TableName        = group.Key.TableName,
                        LastChangeOrigin = group.Key.LastChangeOrigin
                    };

                    context.Add(entity: state);
                }

                DateTimeOffset date = group.Max(selector: e => e.LastChangeDate);

                if (date > state.LastChangeDate) state.LastChangeDate = date;
            }
        }

        public async Task<EntitySyncState[]> CreateSyncRequestAsync(DatabaseContext context, string origin, CancellationToken cancellationToken) =>
            await context.Set<EntitySyncState>()
                         .Where(predicate: s => s.LastSyncOrigin == origin)
                         .ToArrayAsync();

        public async Task<TResult> CreateSyncResponseAsync<TResult>(DatabaseContext context, EntitySyncState[] info, CancellationToken cancellationToken) 
            where TResult : EntitySyncData, new()
        {
            TResult result = new();

            var stones = new List<EntityTombstone>();

            foreach (Type type in result.GetEntityTypes())
            {
                IEnumerable rows = await (Task<IEnumerable>) GetSyncChangesAsyncMethodInfo
                                                            .MakeGenericMethod(type)!
                                                            .Invoke(obj: null, parameters: new object[] { context, info, cancellationToken });

                result.SetRows(entityType: type,
                               rows:       rows);

                string name = context.Model.FindEntityType(type: type)!
                                     .GetTableName();

                stones.AddRange(collection: await GetSyncTombstonesAsync(context: context,
                                                                         tableName: name,
                                                                         states: info,
                                                                         cancellationToken: cancellationToken));
            }

            result.Tombstones = stones;

            return result;
        }

        public async Task ProcessSyncResponseAsync(DatabaseContext context, string origin, EntitySyncState[] request, EntitySyncData response, CancellationToken cancellationToken)
        {
            bool           failed   = false;
            SqlException?  sqlEx    = null;

            try
            {
                IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(cancellationToken: cancellationToken);

                foreach (Type type in response.GetEntityTypes())
                {
                    foreach (EntitySync row in response.GetRows(entityType: type)
                                                       .OrderBy(keySelector: r => r.LastChangeDate))
                    foreach (int index in new[] { -1, 0 })
                    {
                        if (index == -1)
                        {
                            try
                            {
                                if (await ResolveUniqueKeyConstraintAsync(context: context,
                                                                          row: row,
                                                                          data: response,
                                                                          cancellationToken: cancellationToken))
                                {
                                    // continue if false
                                    break;
                                }
                            }
                            catch (SqlException e) when (e.Number == 3930)
                            {
                                failed = true;
                                sqlEx  = e;
                            }
                        }
                        else
                        {
                            try
                            {
                                await UpdateSyncRowAsync(context: context,
                                                         remote: row,
                                                         cancellationToken: cancellationToken);

                                break;
                            }
                            catch (SqlException e) when (e.Number == 3930)
                            {
                                failed = true;
                                sqlEx  = e;
                            }
                        }
                    }
                }

                if (failed)
                {
                    const string format = "Caught When Saving Changes Result : [{0}]";

                    throw sqlEx is not null
                        ? new ArgumentOutOfRangeException(paramName: string.Empty,
                                                          actualValue: sqlEx?.GetExceptions(),
                                                          message: string.Format(format: format, arg0: sqlEx))
                        : new ArgumentOutOfRangeException(paramName: format);
                }

                foreach (EntityTombstone item in response.Tombstones)
                {
                    try
                    {
                        await DeleteSyncRowAsync(context: context,
                                                 item: item,
                                                 cancellationToken: cancellationToken);
                    }
                    catch (SqlException e) when (e.Number == 3930)
                    {
                        failed = true;
                        sqlEx  = e;
                    }
                }

                if (failed)
                {
                    const string format = "Caught When Saving Changes Result : [{0}]";

                    throw sqlEx is not null
                        ? new ArgumentOutOfRangeException(paramName: string.Empty,
                                                          actualValue: sqlEx.GetExceptions(),
                                                          message: string.Format(format: format, arg0: sqlEx))
                        : new ArgumentOutOfRangeException(paramName: format);
                }

                foreach (EntitySync entity in response.GetEntityTypes()
                                                      .SelectMany(selector: t => response.GetRows(entityType: t)))
                {
                    entity.LastSyncOrigin = origin;
                }

                try
                {
                    int saved;

                    do
                    {
                        try
                        {
                            saved = await context.SaveChangesAsync(cancellationToken: cancellationToken);
                        }
                        catch (DbUpdateException e) when (e.InnerException is SqlException {Number: 2067} sqlException)
                        {
                            if (sqlException.State == 0)
                            {
                                const string format =
                                    "Invalid SQL Server Error State Value [{2}/{1}/{0}] [Table : {3}] [Constraint : {4}]";

                                throw new ArgumentOutOfRangeException(paramName: string.Format(format,
                                                                                               sqlException.Message,
                                                                                               sqlException.Number,
                                                                                               sqlException.Class,
                                                                                               sqlException.Procedure,
                                                                                               sqlException.LineNumber));
                            }

                            if (sqlException.State == 1)
                            {
                                const int start = 26;

                                int index = sqlException.Message.IndexOf(value: ". ", startIndex: start);

                                string constraint = sqlException.Message.Substring(startIndex: start,
                                                                                   length:      index - start);

                                int    nameStart = index + 2;
                                int    nameEnd   = sqlException.Message.IndexOf(value: ' ', startIndex: nameStart);
                                string table     = sqlException.Message.Substring(startIndex: nameStart, length: nameEnd - nameStart);

                                int columnStart = sqlException.Message.IndexOf(value: "(", startIndex: nameEnd + 1) + 1;
                                int columnEnd   = sqlException.Message.IndexOf(value: ")", startIndex: columnStart);
                                string column = sqlException.Message.Substring(startIndex: columnStart,
                                                                               length:      columnEnd - columnStart);

                                EntityEntry? entry = context.ChangeTracker.Entries()
                                                            .FirstOrDefault(predicate: e => e.Metadata.GetTableName() == table
                                                                                         && Equals(objA: e.Property(propertyName: column)
                                                                                                          .CurrentValue,
                                                                                                   objB: e.Property(propertyName: column)
                                                                                                          .OriginalValue));

                                bool result = (entry is not null) && await ResolveForeignKeyConstraintAsync(entry: entry,
                                                                                                            constraint: constraint,
                                                                                                            column: column,
                                                                                                            table: table,
                                                                                                            cancellationToken: cancellationToken);

                                if (result)
                                {
                                    continue;
                                }
                            }

                            string msg = $"Caught When Saving Changes Constraint : {sqlException.State} Result : [{e.Message}]";

                            throw new ApplicationException(message: msg,
                                                           innerException: e);
                        }
                        catch (DbUpdateException e) when (e.InnerException is SqlException {Number: 2601} sqlException)
                        {
                            if (sqlException.State == 0)
                            {
                                const string format =
                                    "Invalid SQL Server Error State Value [{2}/{1}/{0}] [Table : {3}] [Constraint : {4}]";

                                throw new ArgumentOutOfRangeException(paramName: string.Format(format,
                                                                                               sqlException.Message,
                                                                                               sqlException.Number,
                                                                                               sqlException.Class,
                                                                                               sqlException.Procedure,
                                                                                               sqlException.LineNumber));
                            }

                            if (sqlException.State == 1)
                            {
                                var keysRegex = new Regex(pattern: "The duplicate key value is \\((?<keys>.*)\\)");
                                var tableRegex = new Regex(pattern: "The conflict occurred in database \"(?<database>.*)\", "
                                                                  + "table \"(?<schema>.*)\\.(?<table>.*)\"");

                                string? tableName = tableRegex.Match(input: sqlException.Message)
                                                              .Groups["table"]
                                                              .Value;

                                string? keyValue = keysRegex.Match(input: sqlException.Message)
                                                            .Groups["keys"]
                                                            .Value;

                                EntityEntry rowEntry = context.ChangeTracker.Entries()
                                                              .FirstOrDefault(predicate: e => e.Metadata.GetTableName() == tableName
                                                                                           && e.GetPropertyValues(properties: e.Metadata.FindPrimaryKey()
                                                                                                                               .Properties)
                                                                                               .First()
                                                                                               .Equals(obj: Guid.Parse(input: keyValue))) ??
                                                     throw new ArgumentOutOfRangeException(message: $"Unable To Resolve Key {keyValue} Error On Table {tableName}",
                                                                                           innerException: e);

                                bool result = await ResolvePrimaryKeyConstraintAsync(entry: rowEntry,
                                                                                     cancellationToken: cancellationToken);

                                if (result)
                                {
                                    continue;
                                }
                            }

                            string msg = $"Caught When Saving Changes Constraint : {sqlException.State} Result : [{e.Message}]";

                            throw new ApplicationException(message: msg,
                                                           innerException: e);
                        }
                        catch (SqlException e) when (e.Number == 3930)
                        {
                            foreach (EntityEntry? entry in context.ChangeTracker.Entries()
                                                                  .ToArray())
                            {
                                Debug.WriteLine(message: $"Cleanup: {entry.Metadata.Name}");

                                switch (entry.State)
                                {
                                    case EntityState.Deleted:
                                        continue;
                                    case EntityState.Detached:
                                        continue;
                                    case EntityState.Added:
                                        break;
                                    case EntityState.Modified:
                                        entry.State = EntityState.Detached;

                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException();
                                }
                            }

                            saved = await context.SaveChangesAsync(cancellationToken: cancellationToken);
                        }

                        break;
                    }
                    while (true);

                    foreach (IEnumerable<EntitySync> group in response.GetEntityTypes()
                                                                      .Select(selector: t => response.GetRows(entityType: t)
                                                                                                     .Where(predicate: e => e.LastChangeOrigin != origin))
                                                                      .Where(predicate: g => g.Any()))
                    {
                        await UpdateSyncStateAsync(context: context,
                                                   origin: origin,
                                                   tableName: context.Model.FindEntityType(group.First()
                                                                                                .GetType())!
                                                                     .GetTableName()!,
                                                   rows: group,
                                                   cancellationToken: cancellationToken);
                    }

                    await UpdateSyncStateAsync(context: context,
                                               origin: origin,
                                               rows: response.Tombstones.Where(predicate: t => t.LastChangeOrigin != origin),
                                               cancellationToken: cancellationToken);

                    saved = await context.SaveChangesAsync(cancellationToken: cancellationToken);

                    await transaction.CommitAsync(cancellationToken: cancellationToken);
                }
                catch (SqlException e) when (e.ErrorCode == unchecked((int) 0x80131904))
                {
                    await transaction.RollbackAsync(cancellationToken: cancellationToken);

                    throw new DbUpdateException(message: e.GetMessages(),
                                                innerException: e.InnerException);
                }
                catch (Exception e)
                {
                    await transaction.RollbackAsync(cancellationToken: cancellationToken);

                    throw new AggregateException(message: e.GetMessages(),
                                                 innerException: e);
                }
                finally
                {
                    transaction.Dispose();
                }
            }
            catch (TaskCanceledException)
            {
                // Okay
            }
        }
    }
}
