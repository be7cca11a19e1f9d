/*
 * Gives typed access to one entity set of a remote context. Each handler carries a topic master,
 * the context name and a LINQ expression, and acts as its own query provider, so query operators
 * yield new handlers with longer expressions. Running a query translates that expression into a
 * selection and sends it as a Get request. Create, update and delete wrap items into an update
 * collection sent as SaveChanges. Every subject joins context name, entity name and operation with
 * dots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;


using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Rest.Queryable;


namespace Platform.MessageBus.Rest
{
	public abstract class MessageBusRestMasterEntityHandler
	{
		protected string ContextName;
		protected MessageBusTopicMaster TopicMaster;
		/// <summary>
		/// Root of the query tree; null until first read through Expression, unless the query
		/// provider passed one in.
		/// </summary>
		private Expression QueryExpression;
		public MessageBusRestMasterEntityHandler(MessageBusTopicMaster master, string contextName) { TopicMaster = master; ContextName = contextName; }
		protected MessageBusRestMasterEntityHandler(MessageBusRestMasterEntityHandler source, Expression expression)
		{
			this.QueryExpression = expression;
			this.TopicMaster = source.TopicMaster;
			this.ContextName = source.ContextName;
		}
		public abstract string EntityName { get; }
		protected Expression Expression
		{
			get
			{
				// Lazily roots the tree at a constant holding this handler; CompareExchange stores
				// it only while the field is still null, so concurrent first reads return the same
				// instance.
				if (this.QueryExpression == null) Interlocked.CompareExchange(ref this.QueryExpression, Expression.Constant(this), null);
				return this.QueryExpression;
			}
		}
	}

	public class MessageBusRestMasterEntityHandler<TEntity> : MessageBusRestMasterEntityHandler, IMessageBusRestMasterEntityHandler<TEntity> where TEntity : class
	{
		public MessageBusRestMasterEntityHandler(MessageBusTopicMaster master, string contextName) : base(master, contextName) { }
		protected MessageBusRestMasterEntityHandler(MessageBusRestMasterEntityHandler<TEntity> source, Expression expression) : base(source, expression) { }

		/// <summary>
		/// With context "Shop" and entity type Order, the subjects become "Shop.Order.Get",
		/// "Shop.Order.SaveChanges" and so on.
		/// </summary>
		public override string EntityName => typeof(TEntity).Name;

		IEnumerator<TEntity> IEnumerable<TEntity>.GetEnumerator() => throw new NotImplementedException();
		IEnumerator IEnumerable.GetEnumerator() => throw new NotImplementedException();
		Expression IQueryable.Expression => this.Expression;
		Type IQueryable.ElementType => typeof(TEntity);
		IQueryProvider IQueryable.Provider => this;
		TElement IQueryProvider.Execute<TElement>(Expression expression) => throw new NotImplementedException();
		object IQueryProvider.Execute(Expression expression) => throw new NotImplementedException();
		/// <summary>
		/// CreateQuery returns a handler of TEntity, so the cast succeeds only when TElement is
		/// TEntity or a reference type TEntity converts to; otherwise it throws
		/// InvalidCastException.
		/// </summary>
		IQueryable<TElement> IQueryProvider.CreateQuery<TElement>(Expression expression) => (IQueryable<TElement>)CreateQuery(expression);
		IQueryable IQueryProvider.CreateQuery(Expression expression) => CreateQuery(expression);
		private IQueryable CreateQuery(Expression expression)
		{
			// The new handler shares master and context with this one; only the tree differs, e.g.
			// after Where it wraps this handler's tree in the Where call.
			return new MessageBusRestMasterEntityHandler<TEntity>(this, expression);
		}
		/// <summary>
		/// Runs QueryEvaluator.PartialEval over the tree before translating, then sends the
		/// selection through GetAsync and returns its results unchanged.
		/// </summary>
		internal async Task<MessageBusEntityQueryResults<TEntity>> InternalExecuteAsync(CancellationToken cancellationToken)
		{
			var expr = QueryEvaluator.PartialEval(this.Expression);
			MessageBusEntityQuerySelection selection = new QueryTranslator().Translate(expr);
			var results = await GetAsync(selection, cancellationToken);
			return results;
		}
		/// <summary>
		/// Subscribes to the whole context's ".Changed" subject with EntityName mapped to "*" in
		/// the request's Where map.
		/// </summary>
		public MessageBusRestSubscription SubscribeChanges() => new MessageBusRestSubscription(TopicMaster, ContextName).Filter(EntityName, "*");
		public Task<MessageBusEntityQueryResults<TEntity>> GetAsync(MessageBusEntityQuerySelection select, CancellationToken cancellationToken)
		{
			return TopicMaster.GetResponseAsync<MessageBusEntityQuerySelection, MessageBusEntityQueryResults<TEntity>>(ContextName + "." + EntityName + ".Get", select, cancellationToken);
		}
		public Task<TEntity> GetOneAsync(TEntity item, CancellationToken cancellationToken)
		{
			return TopicMaster.GetResponseAsync<TEntity, TEntity>(ContextName + "." + EntityName + ".GetOne", item, cancellationToken);
		}
		public Task<TEntity[]> SaveChangesAsync(MessageBusEntityUpdateCollection<TEntity> request, CancellationToken cancellationToken)
		{
			return TopicMaster.GetResponseAsync<MessageBusEntityUpdateCollection<TEntity>, TEntity[]>(ContextName + "." + EntityName + ".SaveChanges", request, cancellationToken);
		}
		/// <summary>
		/// Wraps the item as a one-element Create list; First throws InvalidOperationException when
		/// the reply array is empty.
		/// </summary>
		public async Task<TEntity> CreateAsync(TEntity item, CancellationToken cancellationToken)
		{
			Request_SaveChanges update = new Request_SaveChanges();
			update.Create = new TEntity[] { item };
			return (await SaveChangesAsync(update, cancellationToken)).First();
		}
		public async Task<TEntity> UpdateAsync(TEntity item, CancellationToken cancellationToken)
		{
			Request_SaveChanges update = new Request_SaveChanges();
			update.Update = new TEntity[] { item };
			return (await SaveChangesAsync(update, cancellationToken)).First();
		}
		/// <summary>
		/// Returns the SaveChanges task itself, so the returned entities are dropped and only
		/// completion or failure reaches the caller.
		/// </summary>
		public Task DeleteAsync(TEntity item, CancellationToken cancellationToken)
		{
			Request_SaveChanges update = new Request_SaveChanges();
			update.Delete = new TEntity[] { item };
			return SaveChangesAsync(update, cancellationToken);
		}
		public async Task<TEntity> CreateAsync(TEntity item, string tag, CancellationToken cancellationToken)
		{
			Request_SaveChanges update = new Request_SaveChanges();
			update.Create = new TEntity[] { item };
			update.Tag = tag;
			return (await SaveChangesAsync(update, cancellationToken)).First();
		}
		public async Task<TEntity> UpdateAsync(TEntity item, string tag, CancellationToken cancellationToken)
		{
			Request_SaveChanges update = new Request_SaveChanges();
			update.Update = new TEntity[] { item };
			update.Tag = tag;
			return (await SaveChangesAsync(update, cancellationToken)).First();
		}
		public Task DeleteAsync(TEntity item, string tag, CancellationToken cancellationToken)
		{
			Request_SaveChanges delete = new Request_SaveChanges();
			delete.Delete = new TEntity[] { item };
			delete.Tag = tag;
			return SaveChangesAsync(delete, cancellationToken);
		}
		/// <summary>
		/// The caller's array goes into the request as is, and the whole reply array is returned.
		/// </summary>
		public async Task<TEntity[]> CreateAsync(TEntity[] items, string tag, CancellationToken cancellationToken)
		{
			Request_SaveChanges update = new Request_SaveChanges();
			update.Create = items;
			update.Tag = tag;
			return await SaveChangesAsync(update, cancellationToken);
		}
		public Task<TEntity[]> UpdateAsync(TEntity[] items, string tag, CancellationToken cancellationToken)
		{
			Request_SaveChanges update = new Request_SaveChanges();
			update.Update = items;
			update.Tag = tag;
			return SaveChangesAsync(update, cancellationToken);
		}
		public Task DeleteAsync(TEntity[] items, string tag, CancellationToken cancellationToken)
		{
			Request_SaveChanges delete = new Request_SaveChanges();
			delete.Delete = items;
			delete.Tag = tag;
			return SaveChangesAsync(delete, cancellationToken);
		}
		public Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string where, TEntity item, string tag, CancellationToken cancellationToken) 
		{
			MessageBusEntityGetOrCreate<TEntity> request = new MessageBusEntityGetOrCreate<TEntity>();
			request.Where = where;
			request.Item = item;
			request.Tag = tag;
			return TopicMaster.GetResponseAsync<MessageBusEntityGetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(ContextName + "." + EntityName + ".GetOrCreate", request, cancellationToken);
		}
		public Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string where, TEntity item, string tag, CancellationToken cancellationToken) 
		{
			MessageBusEntityUpdateOrCreate<TEntity> request = new MessageBusEntityUpdateOrCreate<TEntity>();
			request.Item = item;
			request.Tag = tag;
			return TopicMaster.GetResponseAsync<MessageBusEntityUpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(ContextName + "." + EntityName + ".UpdateOrCreate", request, cancellationToken);
		}
		/// <summary>
		/// Uses the GetResponseAsync overload with one type argument, so callers get only
		/// completion, with no typed reply.
		/// </summary>
		public Task DeleteIfExistsAsync(string where, TEntity item, string tag, CancellationToken cancellationToken) 
		{
			MessageBusEntityDeleteIfExists<TEntity> request = new MessageBusEntityDeleteIfExists<TEntity>();
			request.Item = item;
			request.Tag = tag;
			return TopicMaster.GetResponseAsync<MessageBusEntityDeleteIfExists<TEntity>>(ContextName + "." + EntityName + ".DeleteIfExists", request, cancellationToken);
		}
		/// <summary>
		/// Empty subclass used by the save helpers, so their requests are update collections of
		/// TEntity.
		/// </summary>
		class Request_SaveChanges : MessageBusEntityUpdateCollection<TEntity> { }
		class Request_GetOrCreate : IObjectWithTag
		{
			public string Where { get; set; }
			public TEntity Item { get; set; }
			public string Tag { get; set; }
		}
		class Request_UpdateOrCreate : IObjectWithTag
		{
			public TEntity Item { get; set; }
			public string Tag { get; set; }
		}
		class Request_DeleteIfExists : IObjectWithTag
		{
			public TEntity Item { get; set; }
			public string Tag { get; set; }
		}

	}
}
