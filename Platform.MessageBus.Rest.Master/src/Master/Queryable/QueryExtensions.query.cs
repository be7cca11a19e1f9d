/*
 * Builds convenience queries on a MessageBusSet<T> over the ExecuteAsync path: each helper shapes
 * the query with Where or Take, runs it, and reads one field of the results. The first-entity and
 * count helpers each come with no target, one target string, or an array of targets. Include and
 * ThenInclude only let a fluent call chain keep its shape.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace Platform.MessageBus.Rest.Master.Queryable
{
    public static partial class QueryExtensions
    {
        /// <summary>
        /// Only the predicate is applied, with no Take(1), so the response may carry every match
        /// and the first one is picked here; for matches A, B, C the result is A. A null results
        /// object or null Entities gives null.
        /// </summary>
        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default)
            where T : class
        {
            var results = await queryable.Where(navigation).ExecuteAsync(cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }

        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, CancellationToken cancellationToken = default)
            where T : class
        {
            // Take(1) asks for a single entity; a null response or no entities gives null.
            var results = await queryable.Take(1).ExecuteAsync(cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }

        /// <summary>
        /// Same steps as the predicate form without a target, except that to is passed on to
        /// ExecuteAsync.
        /// </summary>
        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, string to, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default)
            where T : class
        {
            var results = await queryable.Where(navigation).ExecuteAsync(to, cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }

        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, string to, CancellationToken cancellationToken = default)
            where T : class
        {
            var results = await queryable.Take(1).ExecuteAsync(to, cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }

        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, string[] to, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default)
            where T : class
        {
            var results = await queryable.Where(navigation).ExecuteAsync(to, cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }

        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, string[] to, CancellationToken cancellationToken = default)
            where T : class
        {
            var results = await queryable.Take(1).ExecuteAsync(to, cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }

        /// <summary>
        /// The count is the server's count of the matches; no entity is fetched, and no limit on
        /// the query caps it.
        /// </summary>
        public static async Task<int> CountAsync<T>(this MessageBusSet<T> queryable, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default)
            where T : class
        {
            // Where is applied before Take(0), so FilterCount counts the predicate's matches; with
            // 40 matching entities the call returns 40.
            var results = await queryable.Where(navigation).Take(0).ExecuteAsync(cancellationToken);
            // A null result yields -1, so callers can tell a failed response from a real count of
            // zero.
            return results?.FilterCount ?? -1;
        }

        public static async Task<int> CountAsync<T>(this MessageBusSet<T> queryable, string to, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default)
            where T : class
        {
            // Same count as above, with to passed on to ExecuteAsync; a null response still yields
            // -1.
            var results = await queryable.Where(navigation).Take(0).ExecuteAsync(to, cancellationToken);
            return results?.FilterCount ?? -1;
        }

        public static async Task<int> CountAsync<T>(this MessageBusSet<T> queryable, string[] to, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default)
            where T : class
        {
            var results = await queryable.Where(navigation).Take(0).ExecuteAsync(to, cancellationToken);
            return results?.FilterCount ?? -1;
        }

        /// <summary>
        /// Returns the same set untouched so Include calls can sit in a chain; the navigation
        /// expression is never read, so it does not change what is fetched.
        /// </summary>
        public static MessageBusSet<T> Include<T, U>(this MessageBusSet<T> queryable, Expression<Func<T, U>> navigation)
            where T : class
        {
            return queryable;
        }

        /// <summary>
        /// Like Include, gives back the set it was called on and ignores the expression.
        /// </summary>
        public static MessageBusSet<T> ThenInclude<T, U>(this MessageBusSet<T> queryable, Expression<Func<T, U>> navigation)
            where T : class
        {
            return queryable;
        }
    }
}
