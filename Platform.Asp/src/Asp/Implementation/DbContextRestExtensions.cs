/*
 * Extension helpers that compare, write and read an entity entry's current values for a list of
 * properties, and turn a REST selection into a filtered, ordered, paged query with two counts.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Platform.Extensions;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
namespace Platform.Asp.Implementation
{
	public static class DbContextRestExtensions
	{
		/// <summary>
		/// Returns false at the first property whose current value differs from its paired value by
		/// object.Equals, and true when every pair matches, including when there are no pairs.
		/// </summary>
		internal static bool HasPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties, IEnumerable<object> values)
		{
			foreach (var value in properties.Merge(values))
			{
				if (!Equals(source.CurrentValues[value.Item1], value.Item2)) return false;
			}
			return true;
		}
		internal static void SetPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties, IEnumerable<object> values)
		{
			foreach (var value in properties.Merge(values))
			{
				source.CurrentValues[value.Item1] = value.Item2;
			}
		}
		internal static object[] GetPropertyValues(this EntityEntry source, IEnumerable<IProperty> properties)
		{
			// Values come back in the order of the given properties, so the array lines up with
			// that same list in SetPropertyValues or HasPropertyValues.
			return properties.Select(p => source.CurrentValues[p]).ToArray();
		}
		public static async Task<DbContextRestResult<TEntity>> QueryAsync<TEntity>(this IQueryable<TEntity> query, DbContextRestSelection selection, CancellationToken cancellationToken) where TEntity : class
		{
			var result = new DbContextRestResult<TEntity>();
			// TotalCount is taken before filtering and FilterCount after Where but before paging,
			// so both totals are known; each count is its own database query.
			result.TotalCount = await query.CountAsync(cancellationToken);
			if (!string.IsNullOrEmpty(selection?.Where))
			{
				query = query.Where(selection.Where);
			}
			result.FilterCount = await query.CountAsync(cancellationToken);
			if (selection?.Order != null && selection.Order.Any(o => !string.IsNullOrEmpty(o)))
				query = query.OrderBy(string.Join(", ", selection.Order.Where(o => !string.IsNullOrEmpty(o))));
			if (selection?.Include != null)
				foreach (var o in selection.Include)
				{
					if (!string.IsNullOrEmpty(o))
					{
						query = query.Include(o);
					}
				}
			if (selection?.Skip != null)
			{
				// Skip is applied before Take, so Skip 20 with Take 10 yields rows 21 to 30 of the
				// ordered result.
				query = query.Skip(selection.Skip.Value);
			}
			if (selection?.Take != null)
			{
				query = query.Take(selection.Take.Value);
			}
			// The query is returned unexecuted and runs only when the caller enumerates Entities.
			result.Entities = query;
			return result;
		}
	}
}
