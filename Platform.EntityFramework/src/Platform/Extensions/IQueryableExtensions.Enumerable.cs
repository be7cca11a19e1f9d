/*
 * Query helpers that load results into a HashSet asynchronously and filter entities by matching
 * properties to given values through a built equality expression tree.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Extensions
{
    public static class IQueryableExtensions
    {
        public static async Task<HashSet<TEntity>> ToHashSetAsync<TEntity>(this IQueryable<TEntity> source, CancellationToken cancellationToken = default)
        {
            HashSet<TEntity> result = new HashSet<TEntity>();

            // ForEachAsync streams the rows, and HashSet.Add drops elements equal under the
            // default comparer, so the result count can be lower than the row count.
            await source.ForEachAsync(e => result.Add(e), cancellationToken);

            return result;
        }

        public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, IEnumerable<IProperty> properties, IEnumerable<object> values) where TEntity : class
        {
            ParameterExpression parameter = Expression.Parameter(typeof(TEntity), "entity");

            // Each property from the Merge pairs is compared with its value, a constant typed as
            // the property's exact type. Compose then joins the comparisons with AndAlso, so pairs
            // (Id, 5) and (Name, "a") give entity => entity.Id == 5 && entity.Name == "a".
            Expression predicateConditions = properties.Merge(values)
                                                       .Select(i => Expression.Equal(Expression.Property(parameter, i.Item1.PropertyInfo), Expression.Constant(i.Item2, i.Item1.PropertyInfo.PropertyType)))
                                                       .Compose(Expression.AndAlso);

            return source.Where(Expression.Lambda<Func<TEntity, bool>>(predicateConditions, parameter));
        }

        public static IQueryable Where(this IQueryable source, IEnumerable<IProperty> properties, IEnumerable<object> values)
        {
            // The CLR type comes from the first property, so an empty properties sequence throws
            // here.
            Type type = properties.First().DeclaringEntityType.ClrType;

            // Finds the generic Where above, the only public generic method of that name in this
            // class. It closes it over the entity type, so callers without a static element type
            // can use it.
            return typeof(IQueryableExtensions).GetMethods()
                                               .First(m => m.Name == "Where" && m.IsGenericMethod)
                                               .MakeGenericMethod(type)
                                               .Invoke(null, new object[] { source, properties, values }) as IQueryable;
        }

    }
}
