/*
 * Handles a batch save request. When the context supports origin or tag, it first stamps the
 * sender and the request tag onto the context. It then adds each created entity and attaches each
 * updated or deleted entity with the matching state, and commits them all in one SaveChangesAsync
 * call. The returned array lists the entities in create, update, delete order.
 */
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus;

namespace Platform.MessageBus.Rest;

[Scoped]
public class MessageBusRestDbContextSet_SaveChanges<TContext, TEntity> : MessageBusSubjectHandler
	where TContext : DbContext
	where TEntity : class
{
	private readonly TContext DataContext;

	public MessageBusRestDbContextSet_SaveChanges(TContext context)
	{
		DataContext = context;
	}

	public async Task<TEntity[]> ExecuteAsync(MessageBusEntityUpdateCollection<TEntity> request, CancellationToken cancellationToken)
	{
		if (DataContext is IObjectWithOrigin originSetter)
		{
			originSetter.Origin = Message.MessageHeader.From;
		}

		if (DataContext is IObjectWithTag tagSetter)
		{
			if (request != null)
			{
				tagSetter.Tag = request.Tag;
			}
		}

		// Collects every entity handed to the context, so the caller gets back the same instances
		// after the save has filled in any generated values.
		var changedItems = new List<TEntity>();

		if (request.Create != null)
		{
			foreach (var item in request.Create)
			{
				changedItems.Add(item);
				DataContext.Add(item);
			}
		}
		if (request.Update != null)
		{
			foreach (var item in request.Update)
			{
				changedItems.Add(item);

				DataContext.Attach(item).State = EntityState.Modified;
			}
		}
		if (request.Delete != null)
		{
			foreach (var item in request.Delete)
			{
				changedItems.Add(item);

				DataContext.Attach(item).State = EntityState.Deleted;
			}
		}

		// One save applies all queued inserts, updates and deletes together, and the true argument
		// makes EF accept all changes once it succeeds.
		await DataContext.SaveChangesAsync(true, cancellationToken);

		return changedItems.ToArray();
	}
}
