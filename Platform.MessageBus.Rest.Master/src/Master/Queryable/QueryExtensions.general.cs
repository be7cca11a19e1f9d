/*
 * Lets any IQueryable<T> be run over the message bus by checking that it is really a
 * MessageBusSet<T> and handing the call to that set's own ExecuteAsync. The five overloads differ
 * only in the arguments passed on: none, one target string, an array of targets, or either of
 * those with a nullable timeout. Other query types are not handled.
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
        public static async Task<MessageBusEntityQueryResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, CancellationToken cancellationToken)
            where T : class
        {
            // A query stays runnable only while it is still a MessageBusSet<T>; any other
            // IQueryable<T> implementation falls through to the exception below.
            if (queryable is MessageBusSet<T> set)
            {
                return await set.ExecuteAsync(cancellationToken);
            }

            // Reached for every queryable that is not a MessageBusSet<T>, null included, since the
            // pattern test is false for null.
            throw new NotImplementedException();
        }

        public static async Task<MessageBusEntityQueryResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, string to, CancellationToken cancellationToken)
            where T : class
        {
            if (queryable is MessageBusSet<T> set)
            {
                return await set.ExecuteAsync(to, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public static async Task<MessageBusEntityQueryResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, string[] to, CancellationToken cancellationToken)
            where T : class
        {
            if (queryable is MessageBusSet<T> set)
            {
                return await set.ExecuteAsync(to, cancellationToken);
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// The timeout is passed on unchanged, null included, and the set decides how it is
        /// applied.
        /// </summary>
        public static async Task<MessageBusEntityQueryResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, string to, TimeSpan? timeout, CancellationToken cancellationToken)
            where T : class
        {
            if (queryable is MessageBusSet<T> set)
            {
                return await set.ExecuteAsync(to, timeout, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public static async Task<MessageBusEntityQueryResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, string[] to, TimeSpan? timeout, CancellationToken cancellationToken)
            where T : class
        {
            if (queryable is MessageBusSet<T> set)
            {
                return await set.ExecuteAsync(to, timeout, cancellationToken);
            }

            throw new NotImplementedException();
        }
    }
}
