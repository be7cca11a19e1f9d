/*
 * Runs LINQ queries built on a MessageBusSet<T> through the set's own ExecuteAsync, addressed by
 * default, to one transport or to several, with an optional timeout. The first-element and count
 * helpers build on that by composing Where and Take on the set, executing it, and reading Entities
 * or FilterCount from the returned MessageBusRestResults. All execution goes through the type
 * switch in the ExecuteAsync overloads, so a query is only runnable while it is still a
 * MessageBusSet<T> at run time. Include and ThenInclude only return the set they are given.
 */
using Platform.MessageBus.Data;
using Platform.MessageBus.Models;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Queryable
{
    public static class QueryExtensions
    {
        public static async Task<MessageBusRestResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, CancellationToken cancellationToken)
            where T : class
        {
            // A type pattern never matches null, so a null queryable, or any IQueryable that is
            // not a MessageBusSet<T> (such as an in-memory LINQ query), falls through to
            // NotImplementedException instead of running.
            switch (queryable)
            {
                case MessageBusSet<T> messageBusQueryable:
                    return await messageBusQueryable.ExecuteAsync(cancellationToken);
            }
            throw new NotImplementedException();
        }
        /// <summary>
        /// Same dispatch as the overload above, passing one target transport on to the set.
        /// </summary>
        public static async Task<MessageBusRestResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, MessageBusTransportName to, CancellationToken cancellationToken)
            where T : class
        {
            switch (queryable)
            {
                case MessageBusSet<T> messageBusQueryable:
                    return await messageBusQueryable.ExecuteAsync(to, cancellationToken);
            }
            throw new NotImplementedException();
        }
        /// <summary>
        /// Passes the whole transport array through unchanged; this code does not check whether it
        /// is empty or null.
        /// </summary>
        public static async Task<MessageBusRestResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, MessageBusTransportName[] to, CancellationToken cancellationToken)
            where T : class
        {
            switch (queryable)
            {
                case MessageBusSet<T> messageBusQueryable:
                    return await messageBusQueryable.ExecuteAsync(to, cancellationToken);
            }
            throw new NotImplementedException();
        }
        /// <summary>
        /// A null timeout is passed through as is, so the set decides what no timeout means.
        /// </summary>
        public static async Task<MessageBusRestResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, MessageBusTransportName to, TimeSpan? timeout, CancellationToken cancellationToken)
            where T : class
        {
            switch (queryable)
            {
                case MessageBusSet<T> messageBusQueryable:
                    return await messageBusQueryable.ExecuteAsync(to, timeout, cancellationToken);
            }
            throw new NotImplementedException();
        }
        public static async Task<MessageBusRestResults<T>> ExecuteAsync<T>(this IQueryable<T> queryable, MessageBusTransportName[] to, TimeSpan? timeout, CancellationToken cancellationToken)
            where T : class
        {
            switch (queryable)
            {
                case MessageBusSet<T> messageBusQueryable:
                    return await messageBusQueryable.ExecuteAsync(to, timeout, cancellationToken);
            }
            throw new NotImplementedException();
        }
        /// <summary>
        /// No Take(1) is applied here, so every entity matching the filter can come back and only
        /// the first is kept. The object returned by Where must still be a MessageBusSet&lt;T&gt;,
        /// or ExecuteAsync throws.
        /// </summary>
        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default(CancellationToken))
            where T : class
        {
            var results = await queryable.Where(navigation).ExecuteAsync(cancellationToken);
            // Yields null (the default for a class) when the results, their Entities, or the
            // sequence itself is empty, so a failed reply and no match look the same.
            return results?.Entities?.FirstOrDefault();
        }
        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, CancellationToken cancellationToken = default(CancellationToken))
            where T : class
        {
            // Take(1) limits the reply to at most one entity before the first is picked.
            var results = await queryable.Take(1).ExecuteAsync(cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }
        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, MessageBusTransportName to, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default(CancellationToken))
            where T : class
        {
            // Same filtered lookup as above, sent to a single transport.
            var results = await queryable.Where(navigation).ExecuteAsync(to, cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }
        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, MessageBusTransportName to, CancellationToken cancellationToken = default(CancellationToken))
            where T : class
        {
            var results = await queryable.Take(1).ExecuteAsync(to, cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }
        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, MessageBusTransportName[] to, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default(CancellationToken))
            where T : class
        {
            // Filtered lookup sent to every transport in the array; the first entity of the
            // combined reply wins.
            var results = await queryable.Where(navigation).ExecuteAsync(to, cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }
        public static async Task<T> FirstOrDefaultAsync<T>(this MessageBusSet<T> queryable, MessageBusTransportName[] to, CancellationToken cancellationToken = default(CancellationToken))
            where T : class
        {
            // One entity at most from the array of transports, null when none comes back.
            var results = await queryable.Take(1).ExecuteAsync(to, cancellationToken);
            return results?.Entities?.FirstOrDefault();
        }
        /// <summary>
        /// The server's count of the matches; no entity is fetched. Returns -1, not 0, when the
        /// result is null, so callers can tell a failed reply from a query that matched nothing.
        /// </summary>
        public static async Task<int> CountAsync<T>(this MessageBusSet<T> queryable, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default(CancellationToken))
            where T : class => (await queryable.Where(navigation).Take(0).ExecuteAsync(cancellationToken))?.FilterCount ?? -1;
        /// <summary>
        /// Same count as the overload above but addressed to one transport; -1 still marks a null
        /// reply.
        /// </summary>
        public static async Task<int> CountAsync<T>(this MessageBusSet<T> queryable, MessageBusTransportName to, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default(CancellationToken))
            where T : class => (await queryable.Where(navigation).Take(0).ExecuteAsync(to, cancellationToken))?.FilterCount ?? -1;
        /// <summary>
        /// Count across the transport array, taken from the single FilterCount of the reply.
        /// </summary>
        public static async Task<int> CountAsync<T>(this MessageBusSet<T> queryable, MessageBusTransportName[] to, Expression<Func<T, bool>> navigation, CancellationToken cancellationToken = default(CancellationToken))
            where T : class => (await queryable.Where(navigation).Take(0).ExecuteAsync(to, cancellationToken))?.FilterCount ?? -1;
        /// <summary>
        /// Returns the same set without using navigation, so calls can be chained without changing
        /// the query.
        /// </summary>
        public static MessageBusSet<T> Include<T, U>(this MessageBusSet<T> queryable, Expression<Func<T, U>> navigation)
            where T : class
        {
            return queryable;
        }
        /// <summary>
        /// Like Include, it hands back the set it was given.
        /// </summary>
        public static MessageBusSet<T> ThenInclude<T, U>(this MessageBusSet<T> queryable, Expression<Func<T, U>> navigation)
            where T : class
        {
            return queryable;
        }
    }
}
