/*
 * Gives LINQ query syntax over one entity set of a remote context by acting as its own provider.
 * Operators call CreateQuery, which returns a new set with the extended expression and the same
 * entity handler. ExecuteAsync translates the expression into a MessageBusEntityQuerySelection and
 * passes it to the handler's GetAsync, with an optional receiver name and timeout. Enumerating the
 * set runs the request synchronously.
 */
using System.Collections;
using System.Linq.Expressions;

namespace Platform.MessageBus.Rest.Master.Queryable
{
    /// <summary>
    /// A queryable over one entity set of a remote context: LINQ operators build the expression,
    /// QueryTranslator turns it into a MessageBusEntityQuerySelection and ExecuteAsync sends it
    /// with the entity handler's Get (a request goes to the first receiver given).
    /// </summary>
    public class MessageBusSet<T> : IOrderedQueryable<T>, IQueryProvider
        where T : class
    {
        private readonly IMessageBusRestMasterEntityHandler<T> Handler;

        public MessageBusSet(IMessageBusRestMasterEntityHandler<T> handler)
        {
            Handler = handler;
            // The root node is a constant holding this set; operators wrap it in calls.
            Expression = Expression.Constant(this);
        }

        private MessageBusSet(IMessageBusRestMasterEntityHandler<T> handler, Expression expression)
        {
            Handler = handler;
            Expression = expression;
        }

        public Type ElementType => typeof(T);

        /// <summary>
        /// Read-only, so the expression of an existing set never changes and each operator yields a
        /// new set.
        /// </summary>
        public Expression Expression { get; }

        public IQueryProvider Provider => this;

        public MessageBusEntityQuerySelection GetSelection() => new QueryTranslator().Translate(Expression);

        public Task<MessageBusEntityQueryResults<T>> ExecuteAsync(CancellationToken cancellationToken) => Handler.GetAsync(GetSelection(), cancellationToken);

        public Task<MessageBusEntityQueryResults<T>> ExecuteAsync(string to, CancellationToken cancellationToken) => Handler.GetAsync(to, GetSelection(), cancellationToken);

        /// <summary>
        /// Only the first receiver is used; an empty array gives null, which is passed to the
        /// handler as is.
        /// </summary>
        public Task<MessageBusEntityQueryResults<T>> ExecuteAsync(string[] to, CancellationToken cancellationToken) => Handler.GetAsync(to.FirstOrDefault()!, GetSelection(), cancellationToken);

        public Task<MessageBusEntityQueryResults<T>> ExecuteAsync(string to, TimeSpan? timeout, CancellationToken cancellationToken) => Handler.GetAsync(to, GetSelection(), timeout, cancellationToken);

        public Task<MessageBusEntityQueryResults<T>> ExecuteAsync(string[] to, TimeSpan? timeout, CancellationToken cancellationToken) => Handler.GetAsync(to.FirstOrDefault()!, GetSelection(), timeout, cancellationToken);

        public IQueryable CreateQuery(Expression expression) => new MessageBusSet<T>(Handler, expression);

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            // Projections to another element type throw, since results are typed by T.
            if (typeof(TElement) != typeof(T)) throw new NotSupportedException("A message bus query keeps its element type");
            return (IQueryable<TElement>)(object)new MessageBusSet<T>(Handler, expression);
        }

        /// <summary>
        /// Immediate operators such as Count or Any reach this and throw.
        /// </summary>
        public object? Execute(Expression expression) => throw new NotSupportedException("Use ExecuteAsync");

        public TResult Execute<TResult>(Expression expression) => throw new NotSupportedException("Use ExecuteAsync");

        /// <summary>
        /// Synchronous, with no cancellation; a null result or null Entities gives an empty
        /// sequence.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult()?.Entities ?? [])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
