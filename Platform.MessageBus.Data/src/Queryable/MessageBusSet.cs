/*
 * Serves LINQ queries over one entity type by acting as its own query provider. Each operator such
 * as Where or OrderBy calls CreateQuery, which returns a new set that wraps the longer expression
 * tree and shares the same client. Nothing is sent until ExecuteAsync, which translates the
 * current Expression into a MessageBusRestSelection and passes it to the client's GetAsync,
 * optionally with target transport names and a timeout. Plain enumeration runs the same request
 * synchronously.
 */
using System.Collections;
using System.Linq.Expressions;
using Platform.MessageBus.Data;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Queryable
{
    /// <summary>
    /// A queryable over one entity type served by a data server: LINQ operators build the
    /// expression, QueryTranslator turns it into a MessageBusRestSelection and ExecuteAsync sends
    /// it with the client's Get.
    /// </summary>
    public class MessageBusSet<T> : IOrderedQueryable<T>, IQueryProvider, IQueryExpressionSetter
        where T : class
    {
        private readonly IMessageBusDataClient<T> Client;

        public MessageBusSet(IMessageBusDataClient<T> client)
        {
            Client = client;
            // A new set's expression is a constant node holding the set itself, the root that LINQ
            // operators build on.
            Expression = Expression.Constant(this);
        }

        private MessageBusSet(IMessageBusDataClient<T> client, Expression expression)
        {
            Client = client;
            Expression = expression;
        }

        public Type ElementType => typeof(T);

        public Expression Expression { get; private set; }

        public IQueryProvider Provider => this;

        /// <summary>
        /// Explicit, so only callers holding the set as IQueryExpressionSetter can swap its
        /// expression; this changes the set in place, unlike CreateQuery.
        /// </summary>
        void IQueryExpressionSetter.SetExpression(Expression expression) => Expression = expression;

        public MessageBusRestSelection GetSelection() => new QueryTranslator().Translate(Expression);

        public Task<MessageBusRestResults<T>> ExecuteAsync(CancellationToken cancellationToken) => Client.GetAsync(GetSelection(), cancellationToken);

        public Task<MessageBusRestResults<T>> ExecuteAsync(MessageBusTransportName to, CancellationToken cancellationToken) => Client.GetAsync(to, GetSelection(), cancellationToken);

        public Task<MessageBusRestResults<T>> ExecuteAsync(MessageBusTransportName[] to, CancellationToken cancellationToken) => Client.GetAsync(to, GetSelection(), cancellationToken);

        public Task<MessageBusRestResults<T>> ExecuteAsync(MessageBusTransportName to, TimeSpan? timeout, CancellationToken cancellationToken) => Client.GetAsync(to, GetSelection(), timeout, cancellationToken);

        public Task<MessageBusRestResults<T>> ExecuteAsync(MessageBusTransportName[] to, TimeSpan? timeout, CancellationToken cancellationToken) => Client.GetAsync(to, GetSelection(), timeout, cancellationToken);

        public IQueryable CreateQuery(Expression expression) => new MessageBusSet<T>(Client, expression);

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            // Operators that change the element type, such as a Select into another type, throw
            // here, since results come back as T.
            if (typeof(TElement) != typeof(T)) throw new NotSupportedException("A message bus query keeps its element type");
            return (IQueryable<TElement>)(object)new MessageBusSet<T>(Client, expression);
        }

        /// <summary>
        /// Operators that run at once through the provider, such as Count or First, end here and
        /// throw.
        /// </summary>
        public object? Execute(Expression expression) => throw new NotSupportedException("Use ExecuteAsync");

        public TResult Execute<TResult>(Expression expression) => throw new NotSupportedException("Use ExecuteAsync");

        /// <summary>
        /// Blocks on the request without cancellation; a null result or null Entities yields an
        /// empty sequence.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult()?.Entities ?? [])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
