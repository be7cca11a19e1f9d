/*
 * Adds query helpers for Entity Framework. They load results asynchronously into a hash set,
 * filter entities by a list of key-like properties and values through a built expression tree, and
 * materialize a query whose element type is known only at runtime. The non-generic methods reach
 * the generic ones or the library methods by reflection, passing the runtime type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework
{
    public static class IQueryableExtensions
    {
        public static async Task<HashSet<TEntity>> ToHashSetAsync<TEntity>(this IQueryable<TEntity> source, CancellationToken cancellationToken = default)
        {
            var result = new HashSet<TEntity>();

            // Results are streamed one at a time into the set, so rows that are equal under the
            // set's default comparer appear once.
            await EntityFrameworkQueryableExtensions.ForEachAsync<TEntity>(source, e => result.Add(e), cancellationToken);

            return result;
        }

        #region Where

        public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, IEnumerable<IProperty> properties, IEnumerable<object> values)
            where TEntity : class
        {
            ParameterExpression parameter = Expression.Parameter(typeof(TEntity), "entity");
            // Each property is paired with its value, turned into `entity.Property == constant`,
            // and the comparisons are joined with AndAlso. The constant is typed to the property's
            // own type, so a value for a nullable property still forms a valid Equal node.
            Expression equals =
                DynamicLinqFilter.Compose(
                    properties.Merge(values)
                        .Select(i => Expression.Equal(Expression.Property(parameter, i.Item1.PropertyInfo), Expression.Constant(i.Item2, i.Item1.PropertyInfo.PropertyType))),
                    Expression.AndAlso
                );
            return source.Where(Expression.Lambda<Func<TEntity, bool>>(equals, parameter));
        }

        public static IQueryable Where(this IQueryable source, IEnumerable<IProperty> properties, IEnumerable<object> values)
        {
            // The entity type comes from the first property, so an empty property list throws
            // here. All the properties are expected to belong to that one entity.
            Type type = properties.First().DeclaringEntityType.ClrType;
            // The only generic method named Where in this class is the typed overload above, so
            // this call reaches it with the runtime type.
            return typeof(IQueryableExtensions).GetMethods().First(m => m.Name == nameof(Where) && m.IsGenericMethod)
                .MakeGenericMethod(type)
                .Invoke(null, new object[] { source, properties, values }) as IQueryable;
        }

        #endregion

        #region ToEnumerableAsync

        private readonly static MethodInfo ToListAsyncMethodInfo = typeof(EntityFrameworkQueryableExtensions).GetMethod("ToListAsync", BindingFlags.Static | BindingFlags.Public);
        private readonly static MethodInfo CastMethodInfo = typeof(Queryable).GetMethod("Cast", BindingFlags.Static | BindingFlags.Public);

        public static async Task<IEnumerable> ToEnumerableAsync(this IQueryable source, CancellationToken cancellationToken)
        {
            var type = source.ElementType;
            var listMethodInfo = ToListAsyncMethodInfo.MakeGenericMethod(type);
            // Invoking the generic ToListAsync returns a `Task<List<T>>`. Awaiting it as a plain
            // Task and then reading its Result property by reflection yields the list without
            // knowing T at compile time.
            var listTask = listMethodInfo.Invoke(null, new object[] { source, cancellationToken });
            await (listTask as Task);
            return listTask.GetType().GetProperty("Result", BindingFlags.Public | BindingFlags.Instance).GetValue(listTask) as IEnumerable;
        }

        #endregion
    }
}
