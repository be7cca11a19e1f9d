using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.InMemory.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Implementation;
using Platform.Extensions;
using Platform.Services;
using Platform.Sql.ChangeMonitor;
using Platform.Sql.ChangeMonitor.Models;

namespace Platform.EntityFramework.Extensions
{
    public static class DbContextOptionsExtensions
    {
        /// <summary>
        /// Gets the connection string from a DbContextOptions.
        /// </summary>
        /// <param name="options">The DbContextOptions</param>
        public static string GetConnectionInfo(this DbContextOptions options)
        {
            // An in-memory provider has no connection string, so a fixed label is returned instead
            // of parsing one.
            if (options.FindExtension<InMemoryOptionsExtension>() != null) // InMemory
                return "Memory";
            // A SQLite context may be configured with a live connection or with only a string; the
            // connection wins when both are set, and the result is the data source alone.
            var sqliteOptionsExtension = options.FindExtension<SqliteOptionsExtension>();
            if (sqliteOptionsExtension != null)
                return new SqliteConnectionStringBuilder(sqliteOptionsExtension.Connection?.ConnectionString ?? sqliteOptionsExtension.ConnectionString).DataSource;
            // For SQL Server the result joins server and database with a semicolon, for example
            // "host;Sales".
            var sqlServerOptionsExtension = options.FindExtension<SqlServerOptionsExtension>();
            if (sqlServerOptionsExtension != null)
            {
                var connectionString = new SqlConnectionStringBuilder(sqlServerOptionsExtension.ConnectionString);
                return connectionString.DataSource + ";" + connectionString.InitialCatalog;
            }
            // Any provider other than in-memory, SQLite or SQL Server ends here.
            throw new ApplicationException("Unsupported Data Provider");
        }
    }

    public static class DbSetExtensions
    {
        /// <summary>
        /// Searches tracked entities first and queries the database only when none matches. A
        /// tracked entity is returned even if its stored row no longer matches the condition, and
        /// added but unsaved entities can be found this way.
        /// </summary>
        public static async Task<TEntity> FindFirstOrDefaultAsync<TEntity>(this DbSet<TEntity> dbset, Expression<Func<TEntity, bool>> condition, CancellationToken cancellationToken)
            where TEntity : class
        {
            // The compiled delegate runs in memory against the local view; the expression itself
            // is translated for the database query. The expression is compiled on every call.
            return dbset.Local.FirstOrDefault(condition.Compile()) ?? await dbset.FirstOrDefaultAsync(condition, cancellationToken);
        }

        /// <summary>
        /// Finds an entity with the given primary key values. If an entity with the given primary key values is being tracked by the context, then it is returned immediately without making a request to the database. Otherwise, a query is made to the database for an entity with the given primary key values and this entity, if found, is attached to the context and returned. If no entity is found, then null is returned.
        /// </summary>
        /// <param name="dbset">The dbset.</param>
        /// <param name="id">The id.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <typeparam name="TEntity">The entity type to find.</typeparam>
        public static ValueTask<TEntity> FindOneAsync<TEntity, TKey>(this DbSet<TEntity> dbset, TKey id, CancellationToken cancellationToken)
            where TEntity : class
        {
            // The key values are boxed into an array in the order of the primary key's properties,
            // so the caller must pass them in that order.
            return dbset.FindAsync(new object[] { id }, cancellationToken);
        }

        /// <summary>
        /// Finds an entity with the given primary key values. If an entity with the given primary key values is being tracked by the context, then it is returned immediately without making a request to the database. Otherwise, a query is made to the database for an entity with the given primary key values and this entity, if found, is attached to the context and returned. If no entity is found, then null is returned.
        /// </summary>
        /// <param name="dbset">The dbset.</param>
        /// <param name="id1">The id1.</param>
        /// <param name="id2">The id2.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <typeparam name="TEntity">The entity type to find.</typeparam>
        public static ValueTask<TEntity> FindOneAsync<TEntity, TKey1, TKey2>(this DbSet<TEntity> dbset, TKey1 id1, TKey2 id2, CancellationToken cancellationToken)
            where TEntity : class
        {
            return dbset.FindAsync(new object[] { id1, id2 }, cancellationToken);
        }

        /// <summary>
        /// Finds an entity with the given primary key values. If an entity with the given primary key values is being tracked by the context, then it is returned immediately without making a request to the database. Otherwise, a query is made to the database for an entity with the given primary key values and this entity, if found, is attached to the context and returned. If no entity is found, then null is returned.
        /// </summary>
        /// <param name="dbset">The dbset.</param>
        /// <param name="id1">The id1.</param>
        /// <param name="id2">The id2.</param>
        /// <param name="id3">The id3.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <typeparam name="TEntity">The entity type to find.</typeparam>
        public static ValueTask<TEntity> FindOneAsync<TEntity, TKey1, TKey2, TKey3>(this DbSet<TEntity> dbset, TKey1 id1, TKey2 id2, TKey3 id3, CancellationToken cancellationToken)
            where TEntity : class
        {
            return dbset.FindAsync(new object[] { id1, id2, id3 }, cancellationToken);
        }
    }

    public static class EntityEntryExtension
    {
        /// <summary>
        /// Values are paired with properties by position through Merge; returns true when the two
        /// sequences are empty.
        /// </summary>
        public static bool HasPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties, IEnumerable<object> values)
        {
            foreach (var pv in properties.Merge(values))
                if (!object.Equals(source.CurrentValues[pv.Item1], pv.Item2))
                    return false;
            return true;
        }

        /// <summary>
        /// Writes current values only; nothing reaches the database until the context saves.
        /// </summary>
        public static void SetPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties, IEnumerable<object> values)
        {
            foreach (var pv in properties.Merge(values))
                source.CurrentValues[pv.Item1] = pv.Item2;
        }

        public static object[] GetPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties)
        {
            return properties.Select(p => source.CurrentValues[p]).ToArray();
        }

        /// <summary>
        /// Updates the key columns directly in SQL because the tracker cannot change a key on a
        /// tracked entity. The tracked entry still holds the old key afterwards, so the caller must
        /// refresh or detach it.
        /// </summary>
        public static async Task ChangePrimaryKeyAsync(this EntityEntry entry, IEnumerable<object> values, CancellationToken cancellationToken = default(CancellationToken))
        {
            var tableName = entry.Metadata.GetTableName();
            var primarykeyProperties = entry.Metadata.FindPrimaryKey().Properties;
            // Each key column gets a parameter prefixed with "new"; for columns A and B this gives
            // "[A] = @newA, [B] = @newB".
            var equalSignSeparatedPropertyNames = string.Join(", ", primarykeyProperties.Select(p => "[" + p.GetColumnName() + "] = @new" + p.GetColumnName()));
            var andSeparatedPropertyNames = string.Join(" AND ", primarykeyProperties.Select(p => "[" + p.GetColumnName() + "] = @old" + p.GetColumnName()));
            // Old values come from the entry's current values, so they must still equal the stored
            // key. New values pair with key properties by position.
            var parameters = primarykeyProperties.Select(p => new SqlParameter("old" + p.GetColumnName(), entry.CurrentValues[p]))
                .Concat(primarykeyProperties.Merge(values).Select(p => new SqlParameter("new" + p.Item1.GetColumnName(), p.Item2)));
            // Table and column names come from the model and are bracketed; only the values travel
            // as SqlParameter objects, which ties this method to SQL Server.
            var schema = entry.Metadata.GetSchema();
            var table = schema == null ? "[" + tableName + "]" : "[" + schema + "].[" + tableName + "]";
            var sql = $"UPDATE {table} SET {equalSignSeparatedPropertyNames} WHERE {andSeparatedPropertyNames}";
            var result = await entry.Context.SqlAsync(sql, parameters.ToArray(), cancellationToken);
            // Anything other than exactly one row, including zero when the old key was not found,
            // is reported as a concurrency failure.
            if (result != 1)
                throw new DbUpdateConcurrencyException($"Concurrency Exception when changing primary key. Expected to update 1 row but updated {result} rows");
        }
    }

    public static partial class IQueryableSqlExtensions
    {
        #region EntityFramework Private Reflection

        /// <summary>
        /// The fields below read EF Core internals by name, and a missing member makes the first
        /// use of this class fail in the static constructor.
        /// </summary>
        private static readonly TypeInfo QueryCompilerTypeInfo = typeof(QueryCompiler).GetTypeInfo();

        private static readonly FieldInfo QueryCompilerField = typeof(EntityQueryProvider)
            .GetField("_queryCompiler", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly PropertyInfo DependenciesProperty = typeof(RelationalQueryContextFactory)
            .GetProperty("Dependencies", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly FieldInfo DataBaseField = QueryCompilerTypeInfo.DeclaredFields
            .Single(x => x.Name == "_database");

        private static readonly PropertyInfo DatabaseDependenciesField = typeof(Database).GetTypeInfo().DeclaredProperties
            .Single(x => x.Name == "Dependencies");

        private static readonly PropertyInfo NodeTypeProviderField;

        private static readonly MethodInfo CreateQueryParserMethod;

        private static readonly PropertyInfo StateManagerField;

        private static readonly FieldInfo QueryModelGeneratorField;

        private static readonly PropertyInfo QueryContextFactoryDependenciesProperty = typeof(RelationalQueryContextFactory).GetProperty("Dependencies", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// DependenciesProperty decides which internal layout is assumed; only the members for that
        /// layout are resolved, and the others stay null.
        /// </summary>
        static IQueryableSqlExtensions()
        {
            if (DependenciesProperty == null)
            {
                NodeTypeProviderField = QueryCompilerTypeInfo.DeclaredProperties
                    .Single(x => x.Name == "NodeTypeProvider");
                CreateQueryParserMethod = QueryCompilerTypeInfo.DeclaredMethods
                    .First(x => x.Name == "CreateQueryParser");
            }
            else
                QueryModelGeneratorField = QueryCompilerTypeInfo.DeclaredFields
                    .First(x => x.Name == "_queryModelGenerator");
        }

        #endregion

        /// <summary>
        /// Gets the database connection string.
        /// </summary>
        /// <param name="context">The db context</param>
        public static string GetConnectionString(this DbContext context)
        {
            return context.Database.GetDbConnection().ConnectionString;
        }

        /// <summary>
        /// Gets the database connection string.
        /// </summary>
        /// <param name="query">The query</param>
        public static string GetConnectionString(this IQueryable query)
        {
            return query.GetDbContext().GetConnectionString();
        }

        /// <summary>
        /// Gets the database context for the query.
        /// </summary>
        /// <param name="query">The query</param>
        public static DbContext GetDbContext(this IQueryable query)
        {
            // Picks the reflection path that matches the internal layout found at type load.
            return DependenciesProperty != null ? query.GetDbContext2() : query.GetDbContext1();
        }

        private static DbContext GetDbContext2(this IQueryable query)
        {
            var queryProvider = query.Provider;
            // Follows provider, then query compiler, then query context factory, then its
            // dependencies, to reach the current DbContext. This works only for a relational
            // provider.
            var queryCompiler = (Microsoft.EntityFrameworkCore.Query.Internal.QueryCompiler)QueryCompilerField.GetValue(queryProvider);
            var queryContextFactory = (RelationalQueryContextFactory)
                queryCompiler.GetType().GetField("_queryContextFactory", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(queryCompiler);
            var dependencies = QueryContextFactoryDependenciesProperty.GetValue(queryContextFactory);
            var currentDbContext = dependencies.GetType().GetProperty("CurrentDbContext", BindingFlags.Instance | BindingFlags.Public).GetValue(dependencies) as ICurrentDbContext;
            return currentDbContext.Context;
        }

        /// <summary>
        /// Gets the SQL from an IQueryable
        /// </summary>
        /// <param name="query">The query</param>
        public static string GetSql<TEntity>(this IQueryable<TEntity> query)
            where TEntity : class
        {
            // Only queries built from a DbSet are accepted, because the reflection below expects
            // their internal shape.
            if (!(query is EntityQueryable<TEntity>) && !(query is InternalDbSet<TEntity>))
                throw new ArgumentException("Invalid query");
            return DependenciesProperty != null ? GetSql2(query) : GetSql1(query);
        }

        public static async Task RequestNotificationAsync<TEntity>(this IQueryable<TEntity> query, string service, string name, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
            where TEntity : class
        {
            // Opens a separate SqlConnection from the context's connection string, so this works
            // only against SQL Server.
            using (var connection = new SqlConnection(query.GetConnectionString()))
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync(cancellationToken);
                using (var command = new SqlCommand(query.GetSql(), connection))
                {
                    // With no timeout, 0 is passed so the server default applies; otherwise the
                    // timeout is truncated to whole seconds, so 90.7 s becomes 90.
                    command.Notification = new SqlNotificationRequest(name, $"Service={service}", timeout == null ? 0 : (int)timeout.Value.TotalSeconds);
                    // Running the query registers the notification; the rows it returns are
                    // discarded.
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Each call resolves a new service from the global provider; the caller owns the returned
        /// notification and its lifetime.
        /// </summary>
        public static async Task<IQueryChangeNotification> SetNotificationAsync<T>(this IQueryable<T> source, Func<List<QueryChangeMessage>, CancellationToken, Task> callback = null, CancellationToken cancellationToken = default)
            where T : class
        {
            // The provider must be set before this is called, or the call fails here.
            if (ServiceLocator.Provider == null) throw new NullReferenceException("ServiceLocator is not initialized");
            var notification = ServiceLocator.Provider.GetService<IQueryChangeNotificationEF>();
            notification.CallbackAsync = callback;
            await notification.StartAsync(source, cancellationToken);
            return notification;
        }

        /// <summary>
        /// Same as the asynchronous overload, but with a synchronous callback. Passing null alone
        /// is ambiguous between the two overloads unless it is cast.
        /// </summary>
        public static async Task<IQueryChangeNotification> SetNotificationAsync<T>(this IQueryable<T> source, Action<List<QueryChangeMessage>> callback = null, CancellationToken cancellationToken = default)
            where T : class
        {
            if (ServiceLocator.Provider == null) throw new NullReferenceException("ServiceLocator is not initialized");
            var notification = ServiceLocator.Provider.GetService<IQueryChangeNotificationEF>();
            notification.Callback = callback;
            await notification.StartAsync(source, cancellationToken);
            return notification;
        }
    }
}
