/*
 * Query helpers for Entity Framework: materialising into a HashSet, filtering on property metadata
 * paired with values, and running ToListAsync on a non-generic IQueryable through reflection. The
 * non-generic Where reaches the typed overload by reflection, closing it over the entity type that
 * declares the first property.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Platform;
using Platform.DynamicLinq;
using Platform.EntityFramework;

namespace System.Linq
{
	public static class IQueryableExtensions
	{
		public static async Task<HashSet<TEntity>> ToHashSetAsync<TEntity>(this IQueryable<TEntity> source, CancellationToken cancellationToken = default)
		{
			HashSet<TEntity> result = new();

			// Rows are added as they stream in, so rows that are equal under the default comparer
			// collapse into one entry.
			await source.ForEachAsync(e => result.Add(e), cancellationToken);

			return result;
		}

		public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, IEnumerable<IProperty> properties, IEnumerable<object> values) where TEntity : class
		{
			ParameterExpression parameter = Expression.Parameter(typeof(TEntity), "entity");

			// Each property/value pair becomes entity.Prop == constant and the results are joined
			// with AndAlso; Id and TenantId with 5 and 2 give entity.Id == 5 && entity.TenantId ==
			// 2. A value whose type does not match the property type makes Expression.Constant
			// throw.
			Expression body = DynamicLinqFilter.Compose(IEnumerableExtensions.Merge(properties, values)
				.Select
				(
					i => Expression.Equal(Expression.Property(parameter, i.Item1.PropertyInfo), Expression.Constant(i.Item2, i.Item1.PropertyInfo.PropertyType))
				), Expression.AndAlso);

			return source.Where(Expression.Lambda<Func<TEntity, bool>>(body, parameter));
		}

		public static IQueryable Where(this IQueryable source, IEnumerable<IProperty> properties, IEnumerable<object> values)
		{
			return typeof(IQueryableExtensions)
				.GetMethods()
				.First(m => m.Name == "Where" && m.IsGenericMethod)
				.MakeGenericMethod(properties.First().DeclaringEntityType.ClrType)
				.Invoke(null, new object[] { source, properties, values }) as IQueryable;
		}

		private static MethodInfo ToListAsyncMethodInfo = typeof(EntityFrameworkQueryableExtensions).GetMethod(nameof(EntityFrameworkQueryableExtensions.ToListAsync), BindingFlags.Static | BindingFlags.Public);
		private static MethodInfo CastMethodInfo = typeof(Queryable).GetMethod(nameof(Queryable.Cast), BindingFlags.Static | BindingFlags.Public);

		public static async Task<System.Collections.IEnumerable> ToEnumerableAsync(this IQueryable source, CancellationToken cancellationToken)
		{
			Type elementType = source.ElementType;

			MethodInfo toListMethodInfo = ToListAsyncMethodInfo.MakeGenericMethod(elementType);

			// Invoke returns a Task<List<T>> for the runtime element type, which is awaited here
			// as a plain Task.
			Task listTask = (Task)toListMethodInfo.Invoke(null, new object[] { source, cancellationToken })!;

			await listTask!;

			// The element type is known only at run time, so the list is read from Result by
			// reflection after the await.
			PropertyInfo? resultProperty = listTask.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public);

			if (resultProperty == null)
			{
				throw new NotImplementedException("Could not find Result property on Task");
			}

			object result = resultProperty.GetValue(listTask)!;

			if (result == null)
			{
				throw new NullReferenceException("Result property on Task is null");
			}

			return (System.Collections.IEnumerable)result;
		}
	}
}
