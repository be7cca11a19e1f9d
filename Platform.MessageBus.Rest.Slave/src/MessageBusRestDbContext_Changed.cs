/*
 * Handles a subscribe or unsubscribe request for a context's changes. It adds or removes the
 * subscription under the sender's header and subscription key, then optionally returns the current
 * entities that match the request's Where selections.
 */
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.MessageBus.CodeGen;

namespace Platform.MessageBus.Rest;

[Scoped]
public class MessageBusRestDbContext_Changed<TContext> : MessageBusSubjectHandler
	where TContext : DbContext
{
	private readonly TContext DataContext;

	public MessageBusRestDbContext_Changed(TContext context)
	{
		DataContext = context;
	}

	public async Task<MessageBusRestChangeCollection> ExecuteAsync(MessageBusRestSubscriptionRequest request, CancellationToken cancellationToken)
	{
		if (request.Subscribe)
		{
			AddSubscription(Message.MessageHeader, request.SubscriptionKey, request);
		}
		else
		{
			RemoveSubscription(Message.MessageHeader, request.SubscriptionKey);
		}

		var entities = new MessageBusRestChangeCollection();
		entities.Changes = await GetEntitiesAsync(request, cancellationToken);
		return entities;
	}

	private async Task<MessageBusRestChangeItem[]> GetEntitiesAsync(MessageBusRestSubscriptionRequest request, CancellationToken cancellationToken)
	{
		// Returns null when initial data is not requested, but an empty array when it is requested
		// with no Where.
		if (!request.LoadInitialData)
		{
			return null;
		}

		var result = new List<MessageBusRestChangeItem>();
		if (request.Where == null)
		{
			return result.ToArray();
		}

		foreach (var where in request.Where)
		{
			// Keys name entity types by short CLR class name and unknown names are skipped. Loaded
			// items carry no State because they are current data, not changes.
			var entityType = DataContext.Model.GetEntityTypes().FirstOrDefault(e => e.ClrType.Name == where.Key);
			if (entityType != null)
			{
				var items = new List<object>();
				await DataContext.GetEntitiesAsync(entityType.ClrType, where.Value, items, cancellationToken);
				result.AddRange(items.Select(i => new MessageBusRestChangeItem()
				{
					Entity = i
				}));
			}
		}

		return result.ToArray();
	}
}
