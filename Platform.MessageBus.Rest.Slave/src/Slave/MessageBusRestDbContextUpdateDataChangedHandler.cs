/*
 * Turns a TContext's accepted-changes signal into "Changed" notifications for bus subscribers.
 * Relevant subscriptions are picked by topic and by the subject "ContextName.Changed", and grouped
 * by query key so that each distinct query yields at most one message. Within a group,
 * subscriptions are filtered by the context's tag and origin. The first surviving request then
 * decides whether the message carries the matching changed entities or only signals that something
 * matched. The synchronous and asynchronous signal entry points both funnel into
 * SendNotificationsAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.EntityFramework;
using Platform.EntityFramework.Models;
using Platform.EntityFramework.Signals;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Models;
using Platform.Signals;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Rest.Slave
{
    /// <summary>
    /// Registered as a singleton against the open generic dual handler interface; being abstract, a
    /// concrete subclass per context is what gets used.
    /// </summary>
    [SingletonAttribute(typeof(IDualSignalHandler<>))]
    public abstract class MessageBusRestDbContextUpdateDataChangedHandler<TContext> : MessageBusSubscriptionHandler
        , IDualSignalHandler<DataContextAcceptedChangesSignal<TContext>>
        where TContext : DbContext
    {
        public MessageBusRestDbContextUpdateDataChangedHandler(
            ILoggerFactory loggerFactory,
            IMessageBus messageBus)
            : base(messageBus)
        { }
        
        /// <summary>
        /// Defaults to null, so only subscriptions whose TopicName is also null match unless a
        /// subclass overrides it.
        /// </summary>
        public virtual string? TopicName { get; }
        public virtual string SubjectName => "Changed";
        /// <summary>
        /// With a context class named ShopContext, the subject becomes "ShopContext.Changed".
        /// </summary>
        public virtual string ContextName => typeof(TContext).Name;

        /// <summary>
        /// Assumes the subscription's Data is a MessageBusRestSubscriptionRequest, the type the
        /// Changed subject handler passes when subscribing.
        /// </summary>
        private string GetQueryKey(SubscriptionInfo info) => (info.Data as MessageBusRestSubscriptionRequest)!.GetQueryKey()!;

        void ISignalHandler<DataContextAcceptedChangesSignal<TContext>>.OnSignal(
            object? sender,
            DataContextAcceptedChangesSignal<TContext> signal)
        {
            // The asynchronous send runs on the thread pool and the caller blocks until it
            // finishes, without cancellation; exceptions surface through GetResult.
            Task.Run(async () =>
            {
                await SendNotificationsAsync(signal.DataContext, signal.SaveChangesChangedEntityEntries, CancellationToken.None);
            }).GetAwaiter().GetResult();
        }

        async Task IAsyncSignalHandler<DataContextAcceptedChangesSignal<TContext>>.OnSignalAsync(
            object? sender,
            DataContextAcceptedChangesSignal<TContext> signal,
            CancellationToken cancellationToken)
        {
            await SendNotificationsAsync(signal.DataContext, signal.SaveChangesChangedEntityEntries, cancellationToken);
        }

        private async Task SendNotificationsAsync(
            TContext context,
            IList<ChangedEntityEntry> changes,
            CancellationToken cancellationToken)
        {
            var subject = ContextName + "." + SubjectName;
            var relevantSubscriptions = GetSubscriptions(
                s => s.TopicName == TopicName
                    && s.SubjectName == subject);

            foreach (var subscriptionGroup in relevantSubscriptions.GroupBy(s => GetQueryKey(s)))
            {
                // A fresh message per group, stamped with the context's tag and origin, which are
                // set from the incoming request by the SaveChanges handler.
                var message = new MessageBusRestChangeCollection();

                if (context is IObjectWithTag contextTag)
                {
                    message.Tag = contextTag.Tag;
                }

                if (context is IObjectWithOrigin contextOrigin)
                {
                    message.Origin = contextOrigin.Origin;
                }

                // Tag and origin must be on the message before this filter runs, because
                // IsValidMessageForSubscription compares against them.
                var matchingSubscriptions = subscriptionGroup
                    .Where(s => IsValidMessageForSubscription(message, s))
                    .ToList();

                if (matchingSubscriptions.Count == 0)
                {
                    continue;
                }

                // populate message based on query
                var request = matchingSubscriptions.First().Data as MessageBusRestSubscriptionRequest;
                if (request != null)
                {
                    // query the entire entity list for subscriptions requiring all changes
                    if (request.IncludeChanges)
                    {
                        // The message carries the matching entries with their mapped states; a
                        // group with no matching entries sends nothing.
                        message.Changes = GetChangedEntities(context, changes, request.Where);
                        if (message.Changes.Length == 0)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // no need to query the entire entity list if no changes are there in the entity list
                        if (!HasChangedEntities(context, changes, request.Where))
                        {
                            continue;
                        }
                    }
                }

                // send message
                var hosts = matchingSubscriptions.Select(s => s.HostFullName).Distinct().ToArray();
                await MessageBus.SendNotificationAsync(
                    hosts,
                    TopicName,
                    subject,
                    message,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Null or empty Tags or Origins mean no filtering on that field; tags compare
        /// case-insensitively, so Tags ["Import"] accepts a message tag "import". A non-request
        /// Data rejects the subscription.
        /// </summary>
        private bool IsValidMessageForSubscription(
            MessageBusRestChangeCollection message,
            SubscriptionInfo subscription)
        {
            var request = subscription.Data as MessageBusRestSubscriptionRequest;
            if (request is null)
            {
                return false;
            }

            // filter by tags
            if (request.Tags is not null
                && request.Tags.Length > 0
                && !request.Tags.Contains(message.Tag, StringComparer.InvariantCultureIgnoreCase))
            {
                return false;
            }

            // filter by origin
            if (request.Origins is not null
                && request.Origins.Length > 0
                && !request.Origins.Any(o => message.Origin.IsPatternMatch(o)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null selection means any change counts; otherwise the first selection whose type
        /// exists and has changes passing its filter returns true. Unknown type names are skipped.
        /// </summary>
        private bool HasChangedEntities(
            DbContext context,
            IList<ChangedEntityEntry> changes,
            Dictionary<string, string>? selections)
        {
            if (selections is null)
            {
                return changes.Any();
            }

            foreach (var where in selections)
            {
                var entity = context.Model
                    .GetEntityTypes()
                    .FirstOrDefault(e => e.ClrType.Name == where.Key);
                if (entity is not null
                    && changes.HasChanges(entity.ClrType, where.Value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null selection returns every changed entry; otherwise the filtered entries of each
        /// known selected type are concatenated in dictionary order.
        /// </summary>
        private MessageBusRestChangeItem[] GetChangedEntities(
            DbContext context,
            IList<ChangedEntityEntry> changes,
            Dictionary<string, string>? selections)
        {
            if (selections is null)
            {
                return changes
                    .Select(e => new MessageBusRestChangeItem { State = e.State.ToMessageBusEntityState(), Entity = e.Entity })
                    .ToArray();
            }

            var items = new List<MessageBusRestChangeItem>();
            foreach (var where in selections)
            {
                var entity = context.Model
                    .GetEntityTypes()
                    .FirstOrDefault(e => e.ClrType.Name == where.Key);
                if (entity is not null)
                {
                    var results = changes
                        .GetChanges(entity.ClrType, where.Value)
                        .Select(o => new MessageBusRestChangeItem { State = o.State.ToMessageBusEntityState(), Entity = o.Entity });
                    items.AddRange(results);
                }
            }

            return items.ToArray();
        }
    }
}
