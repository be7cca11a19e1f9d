/*
 * Async helpers that run a LINQ query through the message-bus REST entity handler and reduce the
 * returned MessageBusEntityQueryResults to one entity, a flag or a count. Each helper composes
 * Where and Take on the handler and passes that query to ExecuteAsync, which runs it only when the
 * query object is a MessageBusRestMasterEntityHandler<T>. A null result, or null Entities, yields
 * null from FirstOrDefaultAsync and false from AnyAsync. Include and ThenInclude hand the handler
 * back unchanged.
 */
using System.Linq.Expressions;

namespace Platform.MessageBus.Rest.Queryable
{
	public static class QueryExtensions
	{
		/// <summary>
		/// Runs the query by matching it against the concrete handler type and awaiting its
		/// InternalExecuteAsync with the caller's token; any other IQueryable&lt;T&gt;
		/// implementation reaches the NotImplementedException below.
		/// </summary>
		public static async Task<MessageBusEntityQueryResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, CancellationToken cancellationToken) where T : class
		{
			if (queryable is MessageBusRestMasterEntityHandler<T> masterEntityHandler)
				return await masterEntityHandler.InternalExecuteAsync(cancellationToken);

			throw new NotImplementedException();
		}

		public static async Task<T> FirstOrDefaultAsync<T>(this IMessageBusRestMasterEntityHandler<T> queryable, Expression<Func<T, bool>> query, CancellationToken cancellationToken = default) where T : class
		{
			// Take(1) limits the request to a single record, so only the first match, if any, is
			// fetched.
			MessageBusEntityQueryResults<T> results = await QueryExtensions.ExecuteAsync(queryable.Where(query).Take(1), cancellationToken);

			return results?.Entities?.FirstOrDefault();
		}

		public static async Task<T> FirstOrDefaultAsync<T>(this IMessageBusRestMasterEntityHandler<T> queryable, CancellationToken cancellationToken = default) where T : class
		{
			MessageBusEntityQueryResults<T> results = await QueryExtensions.ExecuteAsync(queryable.Take(1), cancellationToken);

			return results?.Entities?.FirstOrDefault();
		}

		public static async Task<bool> AnyAsync<T>(this IMessageBusRestMasterEntityHandler<T> queryable, Expression<Func<T, bool>> query, CancellationToken cancellationToken = default) where T : class
		{
			// One record is enough to decide: any returned entity means true.
			MessageBusEntityQueryResults<T> results = await QueryExtensions.ExecuteAsync(queryable.Where(query).Take(1), cancellationToken);

			return results?.Entities?.Any() ?? false;
		}

		public static async Task<bool> AnyAsync<T>(this IMessageBusRestMasterEntityHandler<T> queryable, CancellationToken cancellationToken = default) where T : class
		{
			// Without a predicate this asks whether the handler's source has any record at all.
			MessageBusEntityQueryResults<T> results = await QueryExtensions.ExecuteAsync(queryable.Take(1), cancellationToken);

			return results?.Entities?.Any() ?? false;
		}

		public static async Task<int> CountAsync<T>(this IMessageBusRestMasterEntityHandler<T> queryable, Expression<Func<T, bool>> query, CancellationToken cancellationToken = default) where T : class
		{
			// Take(0) fetches no record; the service's count of the matches is returned.
			MessageBusEntityQueryResults<T> results = await QueryExtensions.ExecuteAsync(queryable.Where(query).Take(0), cancellationToken);

			// -1 means the service returned no result. It is distinct from a real count of 0.
			return results?.FilterCount ?? -1;
		}

		/// <summary>
		/// Returns the same handler; the navigation expression is not read here.
		/// </summary>
		public static IMessageBusRestMasterEntityHandler<T> Include<T, U>(this IMessageBusRestMasterEntityHandler<T> queryable, Expression<Func<T, U>> navigation) where T : class
		{
			return queryable;
		}

		/// <summary>
		/// Like Include, returns the handler as given without reading the navigation.
		/// </summary>
		public static IMessageBusRestMasterEntityHandler<T> ThenInclude<T, U>(this IMessageBusRestMasterEntityHandler<T> queryable, Expression<Func<T, U>> navigation) where T : class
		{
			return queryable;
		}
	}
}
