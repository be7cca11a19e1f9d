using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Logging;

using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Models;
using Platform.Extensions;

namespace Platform.EntityFramework.Extensions
{
    /// <summary>
    /// Entity Framework Helper methods
    /// </summary>
    public static class DbContextExtensions
    {
        /// <summary>
        /// Looked up once by name; this resolves only while DbContext exposes a single public
        /// method called "Set", otherwise GetMethod throws on ambiguity.
        /// </summary>
        private static readonly MethodInfo SetMethod = typeof(DbContext).GetMethod("Set");

        /// <summary>
        /// Finds entity Type using relevant SqlServer APIs and return it as IQueryable
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="entityName">Entity Name</param>
        /// <returns>Queryable for entityName</returns>
        public static IQueryable Query(this DbContext context, string entityName)
        {
            // FindEntityType returns null for an unknown name, and the next overload then
            // dereferences it, so an unmatched name fails with a NullReferenceException.
            return context.Query(context.Model.FindEntityType(entityName));
        }

        /// <summary>
        /// Finds entity type using relevant SqlServer APIs and return it as IQueryable
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="entityType">IEntityType</param>
        /// <returns>Queryable for entityType</returns>
        public static IQueryable Query(this DbContext context, IEntityType entityType) => Query(context, entityType.ClrType);
        
        /// <summary>
        /// Finds entity type using relevant SqlServer APIs and return it as IQueryable
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="type">IEntityType</param>
        /// <returns>Queryable for type</returns>
        public static IQueryable Query(this DbContext context, Type type) => SetMethod.MakeGenericMethod(type).Invoke(context, null) as IQueryable;
        
        /// <summary>
        /// Get a cached entities for the entity named entityName
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="entityName">Entity Name</param>
        /// <returns>Entities from cache as IEnumerable</returns>
        public static IEnumerable Local(this DbContext context, string entityName) => context.Query(entityName).GetPropertyValue("Local") as IEnumerable;


        /// <summary>
        /// Get a cached entities for the entity named entityType
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="entityType">IEntityType</param>
        /// <returns>Entities from cache as IEnumerable</returns>
        public static IEnumerable Local(this DbContext context, IEntityType entityType) => context.Query(entityType).GetPropertyValue("Local") as IEnumerable;

        /// <summary>
        /// Get a cached entities for the entity named type
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="type">IEntityType</param>
        /// <returns>Entities from cache as IEnumerable</returns>
        public static IEnumerable Local(this DbContext context, Type type) => context.Query(type).GetPropertyValue("Local") as IEnumerable;

        /// <summary>
        /// Detaches all entities from the context, disassociating it from any active IQueryChangeNotificationEF Notifications
        /// </summary>
        /// <param name="context">This</param>
        public static void DetachAllEntities(this DbContext context)
        {
            // Setting an entry to Detached removes it from the tracker, so iterating a snapshot
            // avoids changing the collection while it is being enumerated.
            foreach (var entry in context.ChangeTracker.Entries().ToList()) //ToList here is important
            {
                entry.State = EntityState.Detached;
            }
        }

        /// <summary>
        /// Gets a short description of the data source used by the context
        /// </summary>
        /// <param name="context">This</param>
        /// <returns>Data source description</returns>
        public static string GetConnectionInfo(this DbContext context)
        {
            // Checks run from most specific to least; a provider matching none of them falls
            // through to the exception below.
            if (context.Database.IsInMemory())
                return "Memory";

            if (context.Database.IsSqlite())
                return new SqliteConnectionStringBuilder(context.Database.GetDbConnection().ConnectionString).DataSource;

            if (context.Database.IsSqlServer())
            {
                var builder = new SqlConnectionStringBuilder(context.Database.GetDbConnection().ConnectionString);
                // Example: server "db01" with catalog "Sales" gives "db01;Sales".
                return builder.DataSource + ";" + builder.InitialCatalog;
            }

            throw new ApplicationException("Unsupported Data Provider");
        }
        
        /// <summary>
        /// Sends SQL commands to the server that have no return value
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="sql">SQL to be sent to the server</param>
        /// <param name="parameters">Parameter list to be use for the request</param>
        /// <param name="cancellationToken">Token used to cancel this operation</param>
        /// <returns>Number of rows affected</returns>        
        public static async Task<int> SqlAsync(this DbContext context, string sql, SqlParameter[] parameters, CancellationToken cancellationToken)
        {
            // A separate SqlConnection is built from the context's connection string, so this
            // command never joins a transaction open on the context's own connection.
            using (var connection = new SqlConnection(context.Database.GetDbConnection().ConnectionString))
            {
                // Open Connection
                if (connection.State==System.Data.ConnectionState.Closed) connection.Open();

                // Create Command
                using (var command = connection.CreateCommand())
                {
                    // Set Command Type
                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = sql;
                    // With no timeout configured on the context, 60 seconds is used.
                    command.CommandTimeout = context.Database.GetCommandTimeout()??60;

                    // Load Parameters
                    if (parameters != null)
                        command.Parameters.AddRange(parameters);

                    // Return Result
                    return await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }
        
        /// <summary>
        /// Sends SQL commands to the server that will return a result set
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="sql">SQL to be sent to the server</param>
        /// <param name="cancellationToken">Token used to cancel this operation</param>
        /// <returns>Rows of the result set as value arrays</returns>        
        public static async IAsyncEnumerable<object[]> SqlQueryAsync(this DbContext context, string sql, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The connection, command and reader stay open until the caller finishes or abandons
            // enumeration; disposing the enumerator closes them.
            using (var connection = new SqlConnection(context.Database.GetDbConnection().ConnectionString))
            {
                // Open Connection
                if (connection.State == System.Data.ConnectionState.Closed) connection.Open();

                // Create Command
                using (var command = connection.CreateCommand())
                {
                    // Set Command Type
                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = sql;
                    command.CommandTimeout = context.Database.GetCommandTimeout()??60;

                    // Execute
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            // Each row gets a new array, so callers can keep rows without later
                            // reads overwriting them.
                            object[] values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            yield return values;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends SQL commands to the server that should return a single result
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="sql">SQL to be sent to the server</param>
        /// <param name="cancellationToken">Token used to cancel this operation</param>
        /// <returns>The first column of the first row in the result set, or a null reference if the result set is empty.</returns>        
        public static async Task<object> SqlGetSingleResultAsync(this DbContext context, string sql, CancellationToken cancellationToken)
        {
            // Only the first column of the first row is read; any remaining rows and result sets
            // are discarded when the reader is disposed.
            using (var connection = new SqlConnection(context.Database.GetDbConnection().ConnectionString))
            {
                // Open Connection
                if (connection.State == System.Data.ConnectionState.Closed) connection.Open();

                // Create Command
                using (var command = connection.CreateCommand())
                {
                    // Set Command Type
                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = sql;
                    command.CommandTimeout = context.Database.GetCommandTimeout()??60;

                    // Execute
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        if (await reader.ReadAsync(cancellationToken))
                            return reader[0];
                        else
                            return null;
                    }
                }
            }
        }

        /// <summary>
        /// Saves all changes made in this context to the underlying data store with tagging.
        /// </summary>
        /// <returns>The number of state entries written to the underlying data store.</returns>
        public static int SaveChanges(this DbContext context, string tag, bool acceptChangesOnSave)
        {
            // Contexts that implement IDbContextWithTaggedSaveChanges receive the tag; for any
            // other context the tag is ignored.
            if (context is IDbContextWithTaggedSaveChanges taggedContext)
            {
                return taggedContext.SaveChanges(tag: tag, acceptChangesOnSave);
            }
            else
            {
                return context.SaveChanges(acceptAllChangesOnSuccess: acceptChangesOnSave);
            }
        }

        /// <summary>
        /// Saves all changes made in this context to the underlying data store with tagging.
        /// </summary>
        /// <returns>A sequence of asynchronous operations that returns the number of state entries written to the underlying database upon completion.</returns>
        public static async Task<int> SaveChangesAsync(this DbContext context, string tag, bool acceptChangesOnSave, CancellationToken cancellationToken)
        {
            if (context is IDbContextWithTaggedSaveChanges taggedContext)
            {
                return await taggedContext.SaveChangesAsync(tag: tag, acceptAllChangesOnSuccess: acceptChangesOnSave, cancellationToken);
            }
            else
            {
                return await context.SaveChangesAsync(acceptAllChangesOnSuccess: acceptChangesOnSave, cancellationToken);
            }
        }

        /// <summary>
        /// Gets the current Database Id of the server
        /// Used as validator to verify if a database connection server has changed along side table level checksums
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="cancellationToken">Token used to cancel this operation</param>
        /// <returns>Database Id as string</returns>
        public static async Task<string> GetDatabaseIdAsync(this DbContext context, CancellationToken cancellationToken)
        {
            // DB_ID() returns NULL when the database cannot be resolved, and the null result then
            // fails here on ToString.
            return (await context.SqlGetSingleResultAsync("SELECT DB_ID()",cancellationToken)).ToString();
        }

        /// <summary>
        /// Saves all changes made in this context to the underlying data store.
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="cancellationToken">Token used to cancel this operation</param>
        /// <returns>A task that represents the asynchronous save operation. The task result contains the number of state entries written to the underlying database.</returns>
        public static Task<int> SaveChangesWithAutoRecoveryAsync(this DbContext context, CancellationToken cancellationToken)
        {
            return context.SaveChangesWithAutoRecoveryAsync(acceptChangesOnSave: true, cancellationToken);
        }

        /// <summary>
        /// Saves all changes made in this context to the underlying data store.
        /// </summary>
        /// <param name="context">This</param>
        /// <param name="acceptChangesOnSave">If <see langword="true" /> then call AcceptAllChanges() after the SaveChanges has been successful.</param>
        /// <param name="cancellationToken">Token used to cancel this operation</param>
        /// <returns>A task that represents the asynchronous save operation. The task result contains the number of state entries written to the underlying database.</returns>
        public static async Task<int> SaveChangesWithAutoRecoveryAsync(this DbContext context, bool acceptChangesOnSave = true, CancellationToken cancellationToken = default)
        {
            // With a limit of 20 the save is tried at most 21 times before the last exception is
            // rethrown.
            const int limit = 20;
            for (var retries = 0; ; retries++)
            {
                try
                {
                    return await context.SaveChangesAsync(acceptChangesOnSave,cancellationToken);
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    // Once the limit is reached the concurrency exception escapes unchanged to the
                    // caller.
                    if (retries == limit)
                        throw;

                    // We have detecteded a concurrency conflict in the database. Entity Framework makes this easy to recover from.
                    var entries = ex.Entries.ToArray();
                    foreach (var entry in entries)
                    {
                        switch (entry.State)
                        {
                            // Deleted and Modified entries are marked Unchanged, so the local
                            // change is dropped and the retry no longer writes it.
                            case EntityState.Deleted:
                            case EntityState.Modified:
                                // The entity still exists in the db, but we lost the battle. We can overwrite this issue by simply setting the object to the "Unchanged" state, 
                                // which means "leave as is". The chance that this operation will fail is about zero. Then we retry the operation.

                                entry.State = EntityState.Unchanged;
                                break;
                            // Added and other states are reloaded from the database, replacing
                            // local values with the stored ones.
                            default:
                                // Any other entity state, reload the entity from the database if it exists 
                                await entry.ReloadAsync(cancellationToken);
                                break;
                        }
                    }
                }
                catch (OperationCanceledException) //Propagate OCE always here
                {
                    // Cancellation is rethrown immediately so that it never takes part in the
                    // retry count.
                    throw;
                }
                catch (Exception) //Don't cache other database exceptions
                {
                    // Other exceptions are retried without any state change or delay, and only the
                    // one raised on the final attempt is rethrown.
                    if (retries==limit)
                        throw;
                }
            }
        }

        /// <summary>
        /// Performs intersection analysis of the set and the relevant ChangeTracker and synchronises it to the Context
        /// </summary>
        /// <param name="context"><see cref="DbContext" /> used to commit the operation</param>
        /// <param name="changes">Changes to be synced</param>
        /// <param name="types">List of entities to be synced</param>
        /// <param name="cancellationToken">Token used to cancel this operation</param>
        /// <returns>Task</returns>
        public static async Task SyncChangesAsync(this DbContext context, ChangedNotification changes, Type[] types, CancellationToken cancellationToken)
        {
            // Keeps each entity's original state in the source context, keyed by the entity
            // instance, so it can be restored after the save.
            var states = new Dictionary<object, EntityState>();

            //Handle all changes being notified by the subscriber
            foreach (var change in changes.Notifications.Where(t => types.Contains(t.Entity.GetType())))
            {
                //Save State
                states[change.Entity] = changes.Context.Entry(change.Entity).State;

                //Detach
                changes.Context.Entry(change.Entity).State = EntityState.Detached;

                //Save Locally
                context.Entry(change.Entity).State = change.State;
            }

            //Changes are handled 
            try
            {
                await context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                //Restore
                foreach (var change in states)
                {
                    //Detach local
                    context.Entry(change.Key).State = EntityState.Detached;

                    //Restore State
                    changes.Context.Entry(change.Key).State = change.Value;
                }
            }
        }

        /// <summary>
        /// Gets migration helper and removes IDesignTimeDbContextFactory requirement for migrate database from command line
        /// </summary>
        /// <param name="database">Database <see cref="DatabaseFacade" /> instance</param>
        /// <returns>Migrator helper that can be used to migrate database</returns>
        public static IMigrator GetMigrator(this DatabaseFacade database)
        {
            // Resolves IMigrator from the context's internal service provider, so no design-time
            // factory is needed.
            return ((IInfrastructure<IServiceProvider>)database).GetService<IMigrator>();
        }
    }
}
