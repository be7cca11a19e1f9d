/*
 * Base subscription handler that tells subscribed hosts about entities tracked as changed in a
 * context. Subscriptions for TopicName and the subject are grouped by query key. Each group gets
 * one message carrying the context's tag and origin. Subscriptions rejected by tag or origin are
 * dropped, and the first remaining subscription's selections decide whether anything changed. One
 * notification then goes to the group's distinct hosts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Models;
using Platform.MessageBus;

namespace Platform.MessageBus.Rest;

public abstract class MessageBusRestDbContextUpdateDataChangedHandler<TContext> : MessageBusSubscriptionHandler
	where TContext : DbContext
{
	public MessageBusRestDbContextUpdateDataChangedHandler(ILoggerFactory loggerFactory, IMessageBus messageBus)
		: base(messageBus)
	{
	}

	public virtual string TopicName { get; }
	public virtual string SubjectName => "Changed";
	public virtual string ContextName => typeof(TContext).Name;

	private string GetQueryKey(SubscriptionInfo info)
	{
		return (info.Data as MessageBusRestSubscriptionRequest).GetQueryKey();
	}

	/// <summary>
	/// A null or empty Tags or Origins list filters nothing. Otherwise the message tag must equal
	/// some tag ignoring case, and the origin must match at least one pattern.
	/// </summary>
	private bool IsValidMessageForSubscription(MessageBusRestChangeCollection message, SubscriptionInfo subscription)
	{
		if (subscription.Data is not MessageBusRestSubscriptionRequest request)
		{
			return false;
		}

		if (request.Tags != null && request.Tags.Length > 0)
		{
			if (!request.Tags.Contains(message.Tag, StringComparer.InvariantCultureIgnoreCase))
			{
				return false;
			}
		}

		if (request.Origins != null && request.Origins.Length > 0)
		{
			if (!request.Origins.Any(o => message.Origin.IsPatternMatch(o)))
			{
				return false;
			}
		}

		return true;
	}

	private async Task OnDataChangedAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken)
	{
		// For example, a context class named ShopContext with the default SubjectName gives the
		// subject "ShopContext.Changed".
		var subject = ContextName + "." + SubjectName;
		var subscriptions = GetSubscriptions(s => s.TopicName == TopicName && s.SubjectName == subject);
		foreach (var group in subscriptions.GroupBy(s => GetQueryKey(s)))
		{
			var message = new MessageBusRestChangeCollection();
			if (context is IObjectWithTag tagAccessor)
			{
				message.Tag = tagAccessor.Tag;
			}
			if (context is IObjectWithOrigin originAccessor)
			{
				message.Origin = originAccessor.Origin;
			}

			var validSubscriptions = group.Where(s => IsValidMessageForSubscription(message, s)).ToList();
			if (validSubscriptions.Count == 0)
			{
				continue;
			}

			// Only the first valid subscription's IncludeChanges and Where settings decide the
			// check and the payload for the whole group.
			if (validSubscriptions.First().Data is MessageBusRestSubscriptionRequest request)
			{
				if (request.IncludeChanges)
				{
					message.Changes = GetChangedEntities(context, request.Where);
					if (message.Changes.Length == 0)
					{
						continue;
					}
				}
				else
				{
					if (!HasChangedEntities(context, request.Where))
					{
						continue;
					}
				}
			}

			// Distinct host names mean a host with several matching subscriptions in the group
			// receives the message once.
			var hostnames = validSubscriptions.Select(s => s.HostFullName).Distinct().ToArray();
			await MessageBus.SendNotificationAsync(hostnames, TopicName, subject, message, cancellationToken);
		}
	}

	/// <summary>
	/// With no selections, any added, modified or deleted entry counts. Otherwise each key is
	/// matched to an entity type by its short CLR class name, unknown names are skipped, and the
	/// value is passed to HasChanges as the filter.
	/// </summary>
	private bool HasChangedEntities(DbContext context, Dictionary<string, string> selections)
	{
		var changeTracker = context.ChangeTracker;
		if (selections == null)
		{
			return changeTracker.Entries().Any(e => e.State != EntityState.Unchanged && e.State != EntityState.Detached);
		}
		else
		{
			foreach (var where in selections)
			{
				var entityType = context.Model.GetEntityTypes().FirstOrDefault(e => e.ClrType.Name == where.Key);
				if (entityType != null)
				{
					if (changeTracker.HasChanges(entityType.ClrType, where.Value))
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Uses the same selection rules as HasChangedEntities, but collects each changed entity
	/// together with its state as converted by ToMessageBusEntityState.
	/// </summary>
	private MessageBusRestChangeItem[] GetChangedEntities(DbContext context, Dictionary<string, string> selections)
	{
		var changeTracker = context.ChangeTracker;
		if (selections == null)
		{
			return changeTracker.Entries().Where(e => e.State != EntityState.Unchanged && e.State != EntityState.Detached).Select(e => new MessageBusRestChangeItem()
			{
				State = e.State.ToMessageBusEntityState(),
				Entity = e.Entity,
			}).ToArray();
		}

		var result = new List<MessageBusRestChangeItem>();
		foreach (var where in selections)
		{
			var entityType = context.Model.GetEntityTypes().FirstOrDefault(e => e.ClrType.Name == where.Key);
			if (entityType != null)
			{
				var items = new List<object>();
				changeTracker.GetChanges(entityType.ClrType, where.Value, items);
				result.AddRange(items.Select(i => new MessageBusRestChangeItem()
				{
					State = context.Entry(i).State.ToMessageBusEntityState(),
					Entity = i,
				}));
			}
		}

		return result.ToArray();
	}
}
