using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Platform.EntityFramework;
using Platform.Extensions;
using Platform.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
// ReSharper disable MethodOverloadWithOptionalParameter

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>
    /// Provides extension methods for DbContext.
    /// </summary>
    public static class DbContextExtensions
    {
        /// <summary>
        /// Retrieves the query of a DbSet for a given meta entity type.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="entityName">The name of the entity.</param>
        /// <returns>The query of the DbSet for the given entity type.</returns>
        public static IQueryable Query(this DbContext context, string entityName) => context.Query(context.Model.FindEntityType(entityName));

        /// <summary>
        /// Retrieves the query of a DbSet for a given meta entity type.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="entityType">The type of the entity.</param>
        /// <returns>The query of the DbSet for the given entity type.</returns>
        public static IQueryable Query(this DbContext context, IEntityType entityType) => context.Query(entityType.ClrType);

        /// <summary>
        /// Retrieves the query of a DbSet for a given entity type.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="type">The type of the entity.</param>
        /// <returns>The query of the DbSet for the given entity type.</returns>
        public static IQueryable Query(this DbContext context, Type type) => (IQueryable)SetMethod.MakeGenericMethod(type).Invoke(context, null)!;

        private static readonly MethodInfo SetMethod = typeof(DbContext).GetMethod(nameof(DbContext.Set), Array.Empty<Type>())!;

        /// <summary>
        /// Gets tracked local data of a DbSet for a given meta entity type.
        /// </summary>
        /// <param name="context">The DbContext to get the local data from.</param>
        /// <param name="entityName">The name of the entity type.</param>
        /// <returns>An IEnumerable of the local data.</returns>
        public static IEnumerable? Local(this DbContext context, string entityName) => Query(context, entityName).GetPropertyValue("Local") as IEnumerable;

        /// <summary>
        /// Gets the local data for the specified entity type from the given DbContext.
        /// </summary>
        /// <param name="context">The DbContext instance.</param>
        /// <param name="entityType">The entity type.</param>
        /// <returns>An IEnumerable instance containing the local data for the specified entity type.</returns>
        public static IEnumerable? Local(this DbContext context, IEntityType entityType) => Query(context, entityType).GetPropertyValue("Local") as IEnumerable;

        /// <summary>
        /// Gets the local entities of the DbSet for the specified entity type.
        /// </summary>
        /// <param name="context">The DbContext instance.</param>
        /// <param name="type">The entity type.</param>
        /// <returns>The local entities of the DbSet for the specified entity type.</returns>
        public static IEnumerable? Local(this DbContext context, Type type) => Query(context, type).GetPropertyValue("Local") as IEnumerable;

        /// <summary>
        /// Detaches all the tracked entities from the DbContext.
        /// </summary>
        /// <param name="context">The DbContext instance.</param>
        public static void DetachAllEntities(this DbContext context)
        {
            // The entries are copied to a list first, because detaching an entry changes the
            // change tracker while it is being enumerated.
            foreach (EntityEntry entry in context.ChangeTracker.Entries().ToList())
            {
                entry.State = EntityState.Detached;
            }
        }

        /// <summary>
        /// Clears the navigation properties of the specified entities in the given database context.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="entities">The entities whose navigation properties are to be cleared.</param>
        public static void ClearNavigations(this DbContext context, params object[] entities)
        {
            foreach (IGrouping<Type, object> group in entities.GroupBy(e => e.GetType()))
            {
                IEntityType? entityType = context.Model.FindEntityType(group.Key);
                if (entityType == null) continue;
                IEnumerable<INavigation> navigations = entityType.GetNavigations();
                if (navigations == null) continue;
                PropertyInfo?[] properties = navigations.Select(n => group.Key.GetProperty(n.Name)).ToArray();
                if (properties == null || properties.Length == 0) continue;
                foreach (object entity in group)
                {
                    foreach (PropertyInfo? property in properties)
                    {
                        property!.SetValue(entity, null);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the timestamps of the specified entities in the given database context.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="entities">The entities whose timestamps are to be cleared.</param>
        public static void ClearTimestamps(this DbContext context, params object[] entities)
        {
            foreach (IEntityWithTimeStamp entity in entities.OfType<IEntityWithTimeStamp>())
            {
                entity.Timestamp = null;
            }
        }

        private static readonly MethodInfo ObjectEqualsMethod = (typeof(object).GetMethod(nameof(object.Equals), new Type[] { typeof(object), typeof(object) }))!;

        private static readonly MethodInfo PropertyMethod = typeof(EF).GetMethod(nameof(EF.Property))!;

        /// <summary>
        /// This is the getter of ValueBuffer's indexer. Single() requires that ValueBuffer exposes
        /// exactly one indexed property.
        /// </summary>
        private static readonly MethodInfo GetValueMethod = typeof(ValueBuffer).GetRuntimeProperties().Single(p => p.GetIndexParameters().Length > 0).GetMethod;

        /// <summary>
        /// Generates an equal expression for the specified entity, property, and value.
        /// </summary>
        /// <param name="entityParameterExpression">The entity parameter expression.</param>
        /// <param name="keyValuesConstantExpression">The key values constant expression.</param>
        /// <param name="property">The property.</param>
        /// <param name="i">The index.</param>
        /// <returns>An equal expression.</returns>
        private static Expression GenerateEqualExpression(Expression entityParameterExpression, Expression keyValuesConstantExpression, IProperty property, int i)
        {
            // Value types other than bool, numeric and enum types are compared through
            // object.Equals on an object-typed EF.Property. Expression.Equal needs an equality
            // operator on the operand type, so it is used only for those simple types and for
            // reference types.
            if (property.ClrType.IsValueType && property.ClrType.UnwrapNullableType() is var clrType && !(clrType == typeof(bool) || clrType.IsNumeric() || clrType.IsEnum))
            {
                // Both sides are boxed to object here, so the key value only has to be equal by
                // Equals. It does not have to be convertible to the property's CLR type.
                return Expression.Call(ObjectEqualsMethod, Expression.Call(PropertyMethod.MakeGenericMethod(typeof(object)), entityParameterExpression, Expression.Constant(property.Name)), Expression.Convert(Expression.Call(keyValuesConstantExpression, GetValueMethod, Expression.Constant(i)), typeof(object)));
            }
            else
            {
                // The buffered value is converted to the property's CLR type. Each slot in the
                // buffer must therefore hold a value of that type, or null where the type allows
                // it.
                return Expression.Equal(Expression.Call(PropertyMethod.MakeGenericMethod(property.ClrType), entityParameterExpression, Expression.Constant(property.Name)), Expression.Convert(Expression.Call(keyValuesConstantExpression, GetValueMethod, Expression.Constant(i)), property.ClrType));
            }
        }

        /// <summary>
        /// Builds a predicate expression for filtering entities based on the provided key properties and values.
        /// </summary>
        /// <typeparam name="TEntity">The type of entity being filtered.</typeparam>
        /// <param name="keyProperties">The key properties used for filtering.</param>
        /// <param name="keyValues">The key values used for filtering.</param>
        /// <param name="entityParameter">The entity parameter expression.</param>
        /// <returns>An Expression representing the predicate expression.</returns>
        private static Expression BuildPredicate<TEntity>(IReadOnlyList<IProperty> keyProperties, ValueBuffer keyValues, ParameterExpression entityParameter)
        {
            // The key values are embedded in the expression tree as one constant. Slot i of the
            // buffer belongs to keyProperties[i], so the two lists must be in the same order.
            var valuesConstant = Expression.Constant(keyValues);

            // keyProperties must contain at least one property. An empty list fails here on index
            // 0.
            Expression expression = GenerateEqualExpression(entityParameter, valuesConstant, keyProperties[0], 0);

            // Each further key column is joined with AndAlso, so a row matches only when every
            // column matches. For a two-column index the predicate is eq(prop0, value[0]) &&
            // eq(prop1, value[1]).
            for (var i = 1; i < keyProperties.Count; i++)
            {
                expression = Expression.AndAlso(expression, GenerateEqualExpression(entityParameter, valuesConstant, keyProperties[i], i));
            }

            return expression;
        }

        /// <summary>
        /// Builds a lambda expression representing a predicate that filters entities based on key properties and values.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="keyProperties">The key properties used for filtering.</param>
        /// <param name="keyValues">The key values used for filtering.</param>
        /// <returns>A lambda expression representing the predicate.</returns>
        private static Expression<Func<TEntity, bool>> BuildLambda<TEntity>(IReadOnlyList<IProperty> keyProperties, ValueBuffer keyValues)
        {
            var parameter = Expression.Parameter(typeof(TEntity), "e");
            return Expression.Lambda<Func<TEntity, bool>>(BuildPredicate<TEntity>(keyProperties, keyValues, parameter), parameter);
        }

        /// <summary>
        /// The non-generic SearchAsync closes this method over a runtime CLR type. It returns
        /// Task&lt;object?&gt;, so the reflected call can be cast to one common task type.
        /// </summary>
        private static readonly MethodInfo SearchMethod = typeof(DbContextExtensions).GetMethod(nameof(InternalSearchAsync), BindingFlags.NonPublic | BindingFlags.Static)!;

        /// <summary>
        /// Searches for an entity asynchronously based on the specified index and values.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity.</typeparam>
        /// <param name="context">The DbContext instance.</param>
        /// <param name="index">The index to search on.</param>
        /// <param name="values">The values to search for.</param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is <c>default(CancellationToken)</c>, which means
        /// the search will continue until completion. If you provide a custom cancellation token, you can
        /// cancel the search operation by calling the <c>Cancel</c> method on the token source.
        /// </param>
        /// <returns>A <see cref="Task"/> representing the search operation.</returns>
        private static async Task<object?> InternalSearchAsync<TEntity>(this DbContext context, IIndex index, object?[] values, CancellationToken cancellationToken) where TEntity : class
        {
            // AsNoTracking keeps the row found by the lookup out of the change tracker. It
            // therefore does not clash with a tracked entity that has the same key.
            return await context.Set<TEntity>().AsNoTracking().FirstOrDefaultAsync(BuildLambda<TEntity>(index.Properties, new ValueBuffer(values)), cancellationToken);
        }

        /// <summary>
        /// Searches the database context for an entity with the specified index and values.
        /// </summary>
        /// <typeparam name="TEntity">The type of the entity being searched.</typeparam>
        /// <param name="context">The database context.</param>
        /// <param name="index">The index to search in.</param>
        /// <param name="values">The values to search for.</param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is `default(CancellationToken)`. This token can be used to cancel the search
        /// operation before it is completed.
        /// </param>
        /// <returns>The first matching entity, or <c>null</c> if no entity is found.</returns>
        public static Task<TEntity?> SearchAsync<TEntity>(this DbContext context, IIndex index, object?[] values, CancellationToken cancellationToken) where TEntity : class
        {
            // The first match only is returned. If no row has these index values, the result is
            // null.
            return context.Set<TEntity>().AsNoTracking().FirstOrDefaultAsync(BuildLambda<TEntity>(index.Properties, new ValueBuffer(values)), cancellationToken);
        }

        /// <summary>
        /// Searches for an entity asynchronously using the specified index, values and cancellation token.
        /// </summary>
        /// <param name="context">The DbContext instance.</param>
        /// <param name="index">The index to search.</param>
        /// <param name="values">The values to search for.</param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is `default(CancellationToken)`. If you provide a custom cancellation
        /// token, the search operation can be cancelled by calling the `Cancel` method on the token source.
        /// </param>
        /// <returns>The found entity, or null if no entity is found.</returns>
        public static async Task<object?> SearchAsync(this DbContext context, IIndex index, object?[] values, CancellationToken cancellationToken)
        {
            // The entity type is taken from the index's declaring type, not from the runtime type
            // of the values. The values must line up with index.Properties.
            MethodInfo method = SearchMethod.MakeGenericMethod(index.DeclaringEntityType.ClrType);
            // The cast works only because InternalSearchAsync is declared to return Task<object?>.
            // The public generic overload returns Task<TEntity?>, which is a different type and
            // would not cast.
            Task<object?> task = (Task<object?>)method.Invoke(null, new object[] { context, index, values, cancellationToken })!;
            return await task;
        }

        /// <summary>
        /// Retrieves entities from the database that have unique key violations.
        /// </summary>
        /// <param name="context">The DbContext instance.</param>
        /// <param name="entities">The entities to check for unique key violations.</param>
        /// <param name="cancellationToken">
        /// A cancellation token that can be used to cancel the operation.
        /// <para>
        /// By default, the <see cref="CancellationToken"/> parameter is set to
        /// <see cref="CancellationToken.None"/>, which means the operation is not cancellable.
        /// </para>
        /// </param>
        /// <returns>An <see cref="IAsyncEnumerable{T}"/> containing the entities with unique key violations.</returns>
        public static async IAsyncEnumerable<object> GetEntitiesWithUniqueKeyViolationsAsync(this DbContext context, object[] entities, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Entities are grouped by runtime type, so model lookup and the unique-index list are
            // computed once per type. Types that are not in the model are skipped silently.
            foreach (IGrouping<Type, object> group in entities.GroupBy(e => e.GetType()))
            {
                IEntityType? entityType = context.Model.FindEntityType(group.Key);
                if (entityType == null) continue;
                IIndex[] uniqueIndexes = entityType.GetIndexes().Where(i => i.IsUnique).ToArray();
                foreach (object entity in group)
                {
                    EntityEntry entry = context.Entry(entity);
                    // The entity's own primary key is captured so that a stored row with the same
                    // unique key and the same primary key is recognised as the entity itself, not
                    // as a clash.
                    object?[] primaryKey = entry.GetPrimaryKeyValues();
                    foreach (IIndex uniqueIndex in uniqueIndexes)
                    {
                        object?[] uniqueKey = entry.GetUniqueKeyValues(uniqueIndex);
                        // This is one database round trip per entity per unique index. For 10
                        // entities with 2 unique indexes each, that is 20 queries.
                        object? existingEntityWithSameUniqueKey = await context.SearchAsync(uniqueIndex, uniqueKey, cancellationToken);
                        if (existingEntityWithSameUniqueKey == null) continue;
                        object?[] existingPrimaryKey = context.Entry(existingEntityWithSameUniqueKey).GetPrimaryKeyValues();
                        // A stored row counts as a clash only when its primary key differs from
                        // this entity's primary key.
                        if (existingPrimaryKey.ItemsEqual(primaryKey)) continue;
                        // The same stored row can be yielded more than once. That happens when it
                        // clashes on several unique indexes, or with several of the given
                        // entities.
                        yield return existingEntityWithSameUniqueKey;
                    }
                }
            }
        }

        /// <summary>
        /// Executes a stored procedure asynchronously using the specified DbContext.
        /// </summary>
        /// <param name="context">The DbContext to execute the stored procedure.</param>
        /// <param name="name">The name of the stored procedure.</param>
        /// <param name="cancellationToken">
        /// A cancellation token that can be used to cancel the operation.
        /// </param>
        /// <returns>The number of rows affected by the stored procedure.</returns>
        public static async Task<int> ExecuteStoredProcedureAsync(this DbContext context, string name, CancellationToken cancellationToken)
        {
            // A new SqlConnection is built from the context's connection string. The command runs
            // outside any connection or transaction the context currently holds.
            using var connection = new SqlConnection(context.Database.GetDbConnection().ConnectionString);
            // A freshly created connection is always closed, so it is opened here synchronously
            // before the command is created.
            if (connection.State == ConnectionState.Closed) connection.Open();
            using SqlCommand command = connection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = name;
            // This uses the context's command timeout when one is set, and otherwise 60 seconds.
            command.CommandTimeout = context.Database.GetCommandTimeout() ?? 60;
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Executes a SQL command asynchronously.
        /// </summary>
        /// <param name="context">The DbContext instance.</param>
        /// <param name="sql">The SQL statement to be executed.</param>
        /// <param name="parameters">An array of SqlParameters to be used in the SQL command.</param>
        /// <param name="cancellationToken">
        /// An optional cancellation token that can be used to cancel the asynchronous operation.
        /// </param>
        /// <returns>The number of rows affected by the SQL command.</returns>
        public static async Task<int> SqlAsync(this DbContext context, string sql, SqlParameter[] parameters, CancellationToken cancellationToken)
        {
            using var connection = new SqlConnection(context.Database.GetDbConnection().ConnectionString);
            if (connection.State == ConnectionState.Closed) connection.Open();
            using SqlCommand command = connection.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = sql;
            command.CommandTimeout = context.Database.GetCommandTimeout() ?? 60;
            // A null parameter array is allowed and means the SQL has no parameters.
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Executes a SQL query asynchronously.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="sql">The SQL query to execute.</param>
        /// <param name="cancellationToken">
        /// (Optional) A cancellation token that can be used to cancel the execution of the query.
        /// </param>
        /// <returns>A sequence of arrays containing the results of the query.</returns>
        public static async IAsyncEnumerable<object?[]> SqlQueryAsync(this DbContext context, string sql, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The connection and reader stay open for as long as the caller keeps enumerating.
            // Disposing the enumerator closes them.
            using var connection = new SqlConnection(context.Database.GetDbConnection().ConnectionString);
            if (connection.State == ConnectionState.Closed) connection.Open();
            using SqlCommand command = connection.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = sql;
            command.CommandTimeout = context.Database.GetCommandTimeout() ?? 60;

            using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // A new array is allocated for each row, so callers may keep rows that were
                // yielded earlier. A SQL NULL appears as DBNull.Value in the array.
                var values = new object?[reader.FieldCount];
                reader.GetValues(values);
                yield return values;
            }
        }

        /// <summary>
        /// Executes a SQL command asynchronously and returns a single result.
        /// </summary>
        /// <param name="context">The DbContext instance.</param>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="cancellationToken">
        /// A cancellation token that can be used to cancel the operation.
        /// <para>
        /// By default, the cancellation token is `CancellationToken.None`, which means the operation is not cancellable.
        /// </para>
        /// </param>
        /// <returns>The result of the SQL command.</returns>
        public static async Task<object?> SqlGetSingleResultAsync(this DbContext context, string sql, CancellationToken cancellationToken)
        {
            using var connection = new SqlConnection(context.Database.GetDbConnection().ConnectionString);
            if (connection.State == ConnectionState.Closed) connection.Open();
            using SqlCommand command = connection.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = sql;
            command.CommandTimeout = context.Database.GetCommandTimeout() ?? 60;
            using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            // Only the first column of the first row is read. A SQL NULL in that cell comes back
            // as DBNull.Value; null is returned only when the query yields no rows.
            if (await reader.ReadAsync(cancellationToken)) return reader[0];
            return null;
        }

        /// <summary>
        /// Returns the tables of a database context in the correct order for deleting records.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <returns>An enumerable of tables in the correct order for deleting records.</returns>
        public static IEnumerable<ITable> GetTablesOrderedForDelete(this DbContext context)
        {
            // A table is emitted once no table still in the list references it through a foreign
            // key. Dependent tables therefore come before the tables they point to, so rows can be
            // deleted without breaking constraints.
            var todo = context.Model.GetRelationalModel().Tables.ToList();
            while (todo.Any())
            {
                var emitted = false;
                // The snapshot array lets tables be removed from the list during the pass. A
                // single pass can emit several tables whose dependents were emitted earlier in the
                // same pass.
                foreach (ITable current in todo.ToArray())
                {
                    // ReferencingForeignKeyConstraints are the constraints in which this table is
                    // the principal; c.Table is the dependent side.
                    if (current.ReferencingForeignKeyConstraints.Any(c => c.Table != current && todo.Contains(c.Table))) continue;
                    todo.Remove(current);
                    emitted = true;
                    yield return current;
                }
                if (emitted) continue;
                // A cycle of foreign keys blocks every remaining table; the first one is emitted
                // to break the cycle.
                ITable blocked = todo[0];
                todo.Remove(blocked);
                yield return blocked;
            }
        }

        /// <summary>
        /// Retrieves the tables in the specified database context in the order they should be appended.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <returns>An enumerable collection of tables in the order they should be appended.</returns>
        public static IEnumerable<ITable> GetTablesOrderedForAppend(this DbContext context)
        {
            // A table is emitted only after every table it references as principal has been
            // emitted. Rows can then be inserted in this order without missing parents.
            var todo = context.Model.GetRelationalModel().Tables.ToList();
            while (todo.Any())
            {
                var emitted = false;
                foreach (ITable current in todo.ToArray())
                {
                    // ForeignKeyConstraints are this table's outgoing constraints;
                    // c.PrincipalTable is the referenced side.
                    if (current.ForeignKeyConstraints.Any(c => c.PrincipalTable != current && todo.Contains(c.PrincipalTable))) continue;
                    todo.Remove(current);
                    emitted = true;
                    yield return current;
                }
                if (emitted) continue;
                // A cycle of foreign keys blocks every remaining table; the first one is emitted
                // to break the cycle.
                ITable blocked = todo[0];
                todo.Remove(blocked);
                yield return blocked;
            }
        }

        /// <summary>
        /// Retrieves the database ID associated with the given DbContext.
        /// </summary>
        /// <param name="context">The DbContext instance.</param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is `default(CancellationToken)`, which means
        /// the operation will continue until completion. The cancellation token can be used to cancel the
        /// operation by calling the `Cancel` method on the token source.
        /// </param>
        /// <returns>The database ID as a string.</returns>
        public static async Task<string> GetDatabaseIdAsync(this DbContext context, CancellationToken cancellationToken) => (await SqlGetSingleResultAsync(context, "SELECT DB_ID()", cancellationToken))!.ToString()!;

        /// <summary>
        /// Saves changes to the database context with automatic recovery.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is `default(CancellationToken)`. The cancellation
        /// token can be used to cancel the save operation before it is completed.
        /// </param>
        /// <returns>The number of affected rows.</returns>
        public static Task<int> SaveChangesWithAutoRecoveryAsync(this DbContext context, CancellationToken cancellationToken) => context.SaveChangesWithAutoRecoveryAsync(true, cancellationToken);

        /// <summary>
        /// Saves changes to the database context and applies the "last update wins" strategy.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is `default(CancellationToken)`. The cancellation
        /// token can be used to cancel the save operation before it is completed.
        /// </param>
        /// <returns>The number of affected rows.</returns>
        public static Task<int> SaveChangesWithLastUpdateWinsAsync(this DbContext context, CancellationToken cancellationToken) => context.SaveChangesWithLastUpdateWinsAsync(true, cancellationToken);

        /// <summary>
        /// Saves changes to the database context with automatic recovery.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="acceptChangesOnSave">
        /// Specifies whether to accept all changes after a successful save. The default value is true.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is `default(CancellationToken)`.
        /// The cancellationToken can be used to cancel the save operation before it is completed.
        /// </param>
        /// <returns>The number of affected rows.</returns>
        public static async Task<int> SaveChangesWithAutoRecoveryAsync(this DbContext context, bool acceptChangesOnSave = true, CancellationToken cancellationToken = default)
        {
            // The attempt counter starts at 0 and an exception is rethrown when it reaches 20.
            // That allows up to 21 calls to SaveChangesAsync in total.
            for (var attempts = 0; ; attempts++)
            {
                try
                {
                    return await context.SaveChangesAsync(acceptChangesOnSave, cancellationToken);
                }
                catch (DbUpdateConcurrencyException exception)
                {
                    if (attempts == 20) throw;
                    // The entries are copied to an array because changing their state alters the
                    // change tracker while the loop runs.
                    foreach (EntityEntry entry in exception.Entries.ToArray())
                    {
                        switch (entry.State)
                        {
                            // A conflicting delete is abandoned by detaching the entity. It is not
                            // sent again on the next attempt.
                            case EntityState.Deleted:
                                entry.State = EntityState.Detached;
                                break;
                            // A conflicting update is also abandoned by detaching. The local edits
                            // to that entity are dropped, and the stored row wins.
                            case EntityState.Modified:
                                entry.State = EntityState.Detached;
                                break;
                            default:
                                // Other states take the current database values, so the next
                                // attempt works against the stored row.
                                await entry.ReloadAsync(cancellationToken);
                                break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Other failures are retried without changing any entry, up to the same limit
                    // of 20 retries.
                    if (attempts == 20) throw; 
                }
            }
        }

        /// <summary>
        /// Saves changes to the database context and applies the "last update wins" strategy.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="acceptChangesOnSave">
        /// Specifies whether to accept all changes after a successful save. The default value is true.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is `default(CancellationToken)`.
        /// The cancellationToken can be used to cancel the save operation before it is completed.
        /// </param>
        /// <returns>The number of affected rows.</returns>
        public static async Task<int> SaveChangesWithLastUpdateWinsAsync(this DbContext context, bool acceptChangesOnSave = true, CancellationToken cancellationToken = default)
        {
            // The same limit applies as in SaveChangesWithAutoRecoveryAsync: at most 21 calls to
            // SaveChangesAsync.
            for (var attempts = 0; ; attempts++)
            {
                try
                {
                    return await context.SaveChangesAsync(acceptChangesOnSave, cancellationToken);
                }
                catch (DbUpdateConcurrencyException exception)
                {
                    if (attempts == 20) throw;
                    foreach (EntityEntry entry in exception.Entries.ToArray())
                    {
                        switch (entry.State)
                        {

                            case EntityState.Deleted:
                                entry.State = EntityState.Detached;
                                break;
                            case EntityState.Modified:
                                // For a conflicting update, the properties this context changed
                                // keep their local values. Every other property takes the stored
                                // value, so the local changes are written over the newer row.
                                PropertyValues current = entry.CurrentValues;
                                // GetDatabaseValues returns null when the row no longer exists.
                                // The entity is then detached.
                                PropertyValues? database = entry.GetDatabaseValues();
                                if (database == null)
                                {
                                    entry.State = EntityState.Detached;
                                    break;
                                }
                                foreach (IProperty property in current.Properties)
                                {
                                    if (!entry.Property(property.Name).IsModified) current[property] = database[property];
                                }
                                // The original values are reset to the stored ones. The
                                // concurrency check on the next attempt then compares against the
                                // row as it is now, which lets this save overwrite the other
                                // change.
                                entry.OriginalValues.SetValues(database);
                                break;
                            default:
                                await entry.ReloadAsync(cancellationToken);
                                break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    if (attempts == 20) throw;
                }
            }
        }

        /// <summary>
        /// Saves changes to the database context for caching purposes.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="cancellationToken">
        /// The cancellation token. Default value is <c>default</c> (no cancellation).
        /// This token can be used to cancel the save operation before it is completed.
        /// </param>
        /// <returns>The number of affected rows.</returns>
        /// <exception cref="DbUpdateException">
        /// Thrown when the save operation fails due to concurrency conflicts or other database-related issues.
        /// </exception>
        public static async Task<int> SaveChangesForCacheAsync(this DbContext context, CancellationToken cancellationToken)
        {
            // There is no attempt limit. The loop ends only when a save succeeds, or when a pass
            // over the tracked entries resolves nothing and the exception is rethrown.
            while (true)
            {
                try
                {
                    return await context.SaveChangesAsync(cancellationToken);
                }
                catch (DbUpdateException)
                {
                    var solved = false;
                    // Every tracked entry is checked, not only the ones named in the exception.
                    // Each check is one database read.
                    foreach (EntityEntry entry in context.ChangeTracker.Entries().ToArray())
                    {
                        PropertyValues? current = await entry.GetDatabaseValuesAsync();
                        switch (entry.State)
                        {
                            case EntityState.Added:
                                // An added entity whose row already exists is treated as saved. An
                                // added entity with no stored row is left as it is.
                                if (current == null) continue;
                                entry.State = EntityState.Unchanged;
                                solved = true;
                                break;
                            case EntityState.Deleted:
                                // A deleted entity whose row is already gone is treated as done
                                // and is detached.
                                if (current != null) continue;
                                entry.State = EntityState.Detached;
                                solved = true;
                                break;
                            case EntityState.Modified:

                                // The timestamps are compared as versions. The local change is
                                // dropped when the stored version is at least as new as the local
                                // one; otherwise the entry stays modified. A modified entry whose
                                // row is gone is detached; otherwise a "Timestamp" property is
                                // required on both sides.
                                if (current == null)
                                {
                                    entry.State = EntityState.Detached;
                                    solved = true;
                                    break;
                                }
                                var currentVersion = current.GetValue<byte[]>("Timestamp").AsVersion();
                                var entryVersion = entry.CurrentValues.GetValue<byte[]>("Timestamp").AsVersion();

                                if (currentVersion < entryVersion) continue;

                                entry.State = EntityState.Unchanged;
                                solved = true;
                                break;
                            default:
                                continue;
                        }
                    }
                    // If no entry changed state in this pass, another attempt would fail in the
                    // same way, so the original exception is rethrown.
                    if (!solved) throw;
                }
            }
        }

        /// <summary>
        /// Gets the migrator service for the database.
        /// </summary>
        /// <param name="database">The DatabaseFacade instance.</param>
        /// <returns>The migrator service for the database.</returns>
        public static IMigrator GetMigrator(this DatabaseFacade database) => database.GetService<IMigrator>();
    }
}
