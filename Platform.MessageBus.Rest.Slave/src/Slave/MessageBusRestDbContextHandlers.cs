/*
 * Exposes a DbContext over the message bus through three scoped subject handlers, each given the
 * context by constructor injection and answering with a MessageBusRestChangeCollection. The
 * Changed handler registers or removes a change subscription and can return the rows the
 * subscription currently selects. The Get handler runs read-only queries, and SaveChanges applies
 * a batch of client-side entity states in one save. Request selections are dictionaries from an
 * entity type name to a filter string; an empty filter means every row of that type.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.DynamicLinq;
using Platform.EntityFramework;
using Platform.MessageBus.CodeGen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Rest.Slave
{
    [ScopedAttribute]
    public class MessageBusRestDbContext_Changed<TContext>
            : MessageBusSubjectHandler
        where TContext : DbContext
    {
        private readonly TContext DataContext;

        public MessageBusRestDbContext_Changed(TContext context)
        {
            DataContext = context;
        }

        public async Task<MessageBusRestChangeCollection> ExecuteAsync(
            MessageBusRestSubscriptionRequest request,
            CancellationToken cancellationToken)
        {
            // Both branches use the inherited message header plus the subscription key, so an
            // unsubscribe must send the same key used to subscribe. Initial data is still loaded
            // afterwards when requested, even on unsubscribe.
            if (request.Subscribe)
            {
                AddSubscription(Message.MessageHeader, request.SubscriptionKey, request);
            }
            else
            {
                RemoveSubscription(Message.MessageHeader, request.SubscriptionKey);
            }

            var entities = new MessageBusRestChangeCollection
            {
                Changes = await GetEntitiesAsync(request, cancellationToken)
            };
            return entities;
        }

        /// <summary>
        /// Null (LoadInitialData false) and an empty array (no Where selections) are distinct
        /// results, letting the caller tell "not asked" from "asked for nothing".
        /// </summary>
        private async Task<MessageBusRestChangeItem[]?> GetEntitiesAsync(
            MessageBusRestSubscriptionRequest request,
            CancellationToken cancellationToken)
        {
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
                // Keys are matched against the CLR short type name, e.g. "Order" matches class
                // Order in any namespace, taking the first such type; keys that match no entity
                // type are skipped without error.
                var entity = DataContext.Model
                    .GetEntityTypes()
                    .FirstOrDefault(e => e.ClrType.Name == where.Key);
                if (entity is not null)
                {
                    var items = new List<object>();
                    // Items come back without a State, so they arrive as plain current rows rather
                    // than changes.
                    await DataContext.GetEntitiesAsync(entity.ClrType, where.Value, items, cancellationToken);
                    result.AddRange(items.Select(i => new MessageBusRestChangeItem { Entity = i }));
                }
            }

            return result.ToArray();
        }
    }

    [ScopedAttribute]
    public class MessageBusRestDbContext_Get<TContext>
            : MessageBusSubjectHandler
        where TContext : DbContext
    {
        private readonly TContext DataContext;

        public MessageBusRestDbContext_Get(TContext context)
        {
            DataContext = context;
        }

        public async Task<MessageBusRestChangeCollection> ExecuteAsync(
            MessageBusRestQuerySelection request,
            CancellationToken cancellationToken)
        {
            var entities = new MessageBusRestChangeCollection
            {
                Changes = await GetEntitiesAsync(request, cancellationToken)
            };
            return entities;
        }

        private async Task<MessageBusRestChangeItem[]> GetEntitiesAsync(
            MessageBusRestQuerySelection request,
            CancellationToken cancellationToken)
        {
            var items = new List<MessageBusRestChangeItem>();
            foreach (var where in request.Where)
            {
                // Here the key goes to FindEntityType as an EF entity type name, unlike the short
                // CLR name matching used by the Changed handler.
                var query = DataContext.Query(DataContext.Model.FindEntityType(where.Key));
                if (!String.IsNullOrEmpty(where.Value))
                {
                    // The filter is a System.Linq.Dynamic.Core string predicate, e.g. "Price >
                    // 10".
                    query = query.Where(where.Value);
                }
                var queryItems = await query.ToEnumerableAsync(cancellationToken);
                foreach (var item in queryItems)
                {
                    items.Add(new MessageBusRestChangeItem { Entity = item });
                }
            }

            return items.ToArray();
        }
    }

    [ScopedAttribute]
    public class MessageBusRestDbContext_SaveChanges<TContext>
            : MessageBusSubjectHandler
        where TContext : DbContext
    {
        private readonly TContext DataContext;

        public MessageBusRestDbContext_SaveChanges(TContext context)
        {
            DataContext = context;
        }

        public async Task<MessageBusRestChangeCollection> ExecuteAsync(
            MessageBusRestChangeCollection request,
            CancellationToken cancellationToken)
        {
            // Origin and Tag are set on the context before saving, and the change-notification
            // handler copies these same values from the context into outgoing messages.
            if (DataContext is IObjectWithOrigin dataContextReference)
            {
                dataContextReference.Origin = Message.MessageHeader.From;
            }
            if (DataContext is IObjectWithTag dataContextTag)
            {
                if (request is IObjectWithTag requestTag)
                {
                    dataContextTag.Tag = requestTag.Tag;
                }
            }

            // update changes
            foreach (var change in request.Changes)
            {
                // Added entities are inserted, while Deleted and Modified entities are attached
                // and then marked, so EF issues a delete or a full-row update by key; any other
                // state is ignored.
                switch (change.State)
                {
                    case MessageBusEntityState.Added:
                        DataContext.Add(change.Entity!);
                        break;
                    case MessageBusEntityState.Deleted:
                        DataContext.Attach(change.Entity!).State = EntityState.Deleted;
                        break;
                    case MessageBusEntityState.Modified:
                        DataContext.Attach(change.Entity!).State = EntityState.Modified;
                        break;
                }
            }
            // All changes in the request are saved by one SaveChangesAsync call.
            await DataContext.SaveChangesAsync(cancellationToken);

            // The request itself is echoed back as the response.
            return request;
        }
    }
}
