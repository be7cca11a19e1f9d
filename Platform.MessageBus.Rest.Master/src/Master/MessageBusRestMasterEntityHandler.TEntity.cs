/*
 * Client-side entity operations that travel as request/response calls over an IMessageBus rather
 * than as direct data-store calls. Every call goes to the handler's topic with an operation name
 * built as "{ContextName}.{EntityName}.{Operation}", and awaits a typed reply. Single-item and
 * array Create, Update and Delete helpers wrap their input in a SaveChanges update collection and
 * route through the SaveChangesAsync overloads. Get, GetOne, GetOrCreate, UpdateOrCreate and
 * DeleteIfExists send their own operation names directly. Each operation has overloads for an
 * optional target `to` and an optional timeout; where these are omitted, null is passed in their
 * place.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using Platform.MessageBus.Rest.Master.Queryable;

namespace Platform.MessageBus.Rest.Master
{
    /// <summary>
    /// Typed handler for one entity type. It inherits the bus, topic and context from the
    /// non-generic base and adds the typed request methods. The class constraint lets null stand in
    /// for "no entity" in payloads and replies.
    /// </summary>
    public class MessageBusRestMasterEntityHandler<TEntity> : MessageBusRestMasterEntityHandler, IMessageBusRestMasterEntityHandler<TEntity>
            where TEntity : class
    {
        /// <summary>
        /// Constructs nothing of its own; the bus, topic and context are stored by the base and
        /// later read back as MessageBus, TopicName and ContextName.
        /// </summary>
        public MessageBusRestMasterEntityHandler(IMessageBus messageBus, string topic, string context) : base(messageBus, topic, context) { }

        /// <summary>
        /// Uses the CLR short type name with no namespace, so the operation name depends only on
        /// that name. For example, with context "Sales" and TEntity Order, Get is sent as
        /// "Sales.Order.Get". Renaming the entity class changes every operation name this handler
        /// sends.
        /// </summary>
        public override string EntityName => typeof(TEntity).Name;

        /// <summary>
        /// Each read of this property builds a new MessageBusSet over this handler, so separate
        /// reads share no query state; the set is handed this handler to work with.
        /// </summary>
        public IQueryable<TEntity> Query => new MessageBusSet<TEntity>(this);

        /// <summary>
        /// Sends the selection as the payload of the "Get" operation and returns the reply as a
        /// results object. No target or timeout is given here, so null is passed for both.
        /// </summary>
        public async Task<MessageBusEntityQueryResults<TEntity>> GetAsync(MessageBusEntityQuerySelection select, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<MessageBusEntityQuerySelection, MessageBusEntityQueryResults<TEntity>>(null, TopicName, $"{ContextName}.{EntityName}.Get", select, null, cancellationToken);
        }
        /// <summary>
        /// Same "Get" request as above, with the caller's timeout passed through; a null timeout is
        /// the same as the overload without one.
        /// </summary>
        public async Task<MessageBusEntityQueryResults<TEntity>> GetAsync(MessageBusEntityQuerySelection select, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<MessageBusEntityQuerySelection, MessageBusEntityQueryResults<TEntity>>(null, TopicName, $"{ContextName}.{EntityName}.Get", select, timeout, cancellationToken);
        }

        /// <summary>
        /// Same "Get" request, addressed to the given target `to` rather than null.
        /// </summary>
        public async Task<MessageBusEntityQueryResults<TEntity>> GetAsync(string to, MessageBusEntityQuerySelection select, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<MessageBusEntityQuerySelection, MessageBusEntityQueryResults<TEntity>>(to, TopicName, $"{ContextName}.{EntityName}.Get", select, null, cancellationToken);
        }

        /// <summary>
        /// Fully specified "Get" overload. The three shorter overloads are this call with null for
        /// `to` and/or the timeout.
        /// </summary>
        public async Task<MessageBusEntityQueryResults<TEntity>> GetAsync(string to, MessageBusEntityQuerySelection select, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<MessageBusEntityQuerySelection, MessageBusEntityQueryResults<TEntity>>(to, TopicName, $"{ContextName}.{EntityName}.Get", select, timeout, cancellationToken);
        }
        /// <summary>
        /// Sends the entity itself as the payload of "GetOne" and returns the entity from the
        /// reply. Request and reply are both TEntity, so a partly filled instance can act as the
        /// lookup key.
        /// </summary>
        public async Task<TEntity> GetOneAsync(TEntity item, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<TEntity, TEntity>(null, TopicName, $"{ContextName}.{EntityName}.GetOne", item, null, cancellationToken);
        }

        /// <summary>
        /// "GetOne" with a caller-supplied timeout and a null target.
        /// </summary>
        public async Task<TEntity> GetOneAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<TEntity, TEntity>(null, TopicName, $"{ContextName}.{EntityName}.GetOne", item, timeout, cancellationToken);
        }

        /// <summary>
        /// "GetOne" addressed to the target `to`, with no timeout.
        /// </summary>
        public async Task<TEntity> GetOneAsync(string to, TEntity item, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<TEntity, TEntity>(to, TopicName, $"{ContextName}.{EntityName}.GetOne", item, null, cancellationToken);
        }

        /// <summary>
        /// Fully specified "GetOne" overload that the three shorter ones follow.
        /// </summary>
        public async Task<TEntity> GetOneAsync(string to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<TEntity, TEntity>(to, TopicName, $"{ContextName}.{EntityName}.GetOne", item, timeout, cancellationToken);
        }

        /// <summary>
        /// A concrete subclass with no members of its own. It exists only to be constructed with
        /// object initialisers by the Create, Update and Delete helpers below. It is passed on
        /// typed as the base MessageBusEntityUpdateCollection, which is the request type handed to
        /// GetResponseAsync.
        /// </summary>
        class Request_SaveChanges : MessageBusEntityUpdateCollection<TEntity>
        {

        }

        /// <summary>
        /// Single funnel for batched writes: the Create, Update and Delete fields of the request go
        /// in one "SaveChanges" call, and the reply is the entity array sent back. The helpers
        /// below rely on that array, taking its first element for single-item calls.
        /// </summary>
        public async Task<TEntity[]> SaveChangesAsync(MessageBusEntityUpdateCollection<TEntity> request, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<MessageBusEntityUpdateCollection<TEntity>, TEntity[]>(null, TopicName, $"{ContextName}.{EntityName}.SaveChanges", request, null, cancellationToken);
        }

        /// <summary>
        /// "SaveChanges" with a timeout. The tagged and untagged single-item helpers that take a
        /// timeout but no target call this one.
        /// </summary>
        public async Task<TEntity[]> SaveChangesAsync(MessageBusEntityUpdateCollection<TEntity> request, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<MessageBusEntityUpdateCollection<TEntity>, TEntity[]>(null, TopicName, $"{ContextName}.{EntityName}.SaveChanges", request, timeout, cancellationToken);
        }

        /// <summary>
        /// "SaveChanges" addressed to the target `to` with no timeout; used by the targeted helpers
        /// without a timeout.
        /// </summary>
        public async Task<TEntity[]> SaveChangesAsync(string to, MessageBusEntityUpdateCollection<TEntity> request, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<MessageBusEntityUpdateCollection<TEntity>, TEntity[]>(to, TopicName, $"{ContextName}.{EntityName}.SaveChanges", request, null, cancellationToken);
        }

        /// <summary>
        /// Fully specified "SaveChanges" overload; all four SaveChangesAsync overloads differ only
        /// in the `to` and timeout they pass.
        /// </summary>
        public async Task<TEntity[]> SaveChangesAsync(string to, MessageBusEntityUpdateCollection<TEntity> request, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            return await MessageBus.GetResponseAsync<MessageBusEntityUpdateCollection<TEntity>, TEntity[]>(to, TopicName, $"{ContextName}.{EntityName}.SaveChanges", request, timeout, cancellationToken);
        }
        /// <summary>
        /// Wraps the item in a one-element Create array and returns the first entity of the reply.
        /// If the reply array is empty, First throws InvalidOperationException; if it is null,
        /// First throws ArgumentNullException.
        /// </summary>
        public async Task<TEntity> CreateAsync(TEntity item, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = new[] { item } };
            var result = await SaveChangesAsync(request, cancellationToken);
            // Only the first returned entity is kept, which matches the single item sent.
            return result.First();
        }

        /// <summary>
        /// Same single-item create as above, with a timeout.
        /// </summary>
        public async Task<TEntity> CreateAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = new[] { item } };
            var result = await SaveChangesAsync(request, timeout, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Targeted single-item create; like the others, it depends on a non-empty reply array.
        /// </summary>
        public async Task<TEntity> CreateAsync(string to, TEntity item, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = new[] { item } };
            var result = await SaveChangesAsync(to, request, cancellationToken);
            return result.First();
        }

        public async Task<TEntity> CreateAsync(string to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = new[] { item } };
            var result = await SaveChangesAsync(to, request, timeout, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Same shape as the single-item create, but the item goes in the Update array. The first
        /// entity of the reply is returned, so an empty reply throws.
        /// </summary>
        public async Task<TEntity> UpdateAsync(TEntity item, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = new[] { item } };
            var result = await SaveChangesAsync(request, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Single-item update with a timeout and no target.
        /// </summary>
        public async Task<TEntity> UpdateAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = new[] { item } };
            var result = await SaveChangesAsync(request, timeout, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Single-item update sent to the target `to`.
        /// </summary>
        public async Task<TEntity> UpdateAsync(string to, TEntity item, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = new[] { item } };
            var result = await SaveChangesAsync(to, request, cancellationToken);
            return result.First();
        }

        public async Task<TEntity> UpdateAsync(string to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = new[] { item } };
            var result = await SaveChangesAsync(to, request, timeout, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Sends the item in the Delete array. The reply array is awaited but ignored, so an empty
        /// or null reply raises no error here. Errors from the bus call itself still propagate
        /// through the await.
        /// </summary>
        public async Task DeleteAsync(TEntity item, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = new[] { item } };
            var result = await SaveChangesAsync(request, cancellationToken);
        }

        /// <summary>
        /// Single-item delete with a timeout; the result is discarded as above.
        /// </summary>
        public async Task DeleteAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = new[] { item } };
            var result = await SaveChangesAsync(request, timeout, cancellationToken);
        }

        /// <summary>
        /// Single-item delete sent to the target `to`; the result is discarded.
        /// </summary>
        public async Task DeleteAsync(string to, TEntity item, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = new[] { item } };
            var result = await SaveChangesAsync(to, request, cancellationToken);
        }

        public async Task DeleteAsync(string to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = new[] { item } };
            var result = await SaveChangesAsync(to, request, timeout, cancellationToken);
        }

        /// <summary>
        /// Tagged variant: identical to the untagged single-item create except that Tag is set on
        /// the request. Untagged overloads leave Tag at its default.
        /// </summary>
        public async Task<TEntity> CreateAsync(TEntity item, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(request, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Tagged single-item create with a timeout.
        /// </summary>
        public async Task<TEntity> CreateAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(request, timeout, cancellationToken);
            return result.First();
        }

        public async Task<TEntity> CreateAsync(string to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(to, request, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Fully specified tagged create; First still needs at least one returned entity.
        /// </summary>
        public async Task<TEntity> CreateAsync(string to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(to, request, timeout, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Tagged single-item update: the item goes in Update with the tag, and the first returned
        /// entity is returned.
        /// </summary>
        public async Task<TEntity> UpdateAsync(TEntity item, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(request, cancellationToken);
            return result.First();
        }

        public async Task<TEntity> UpdateAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(request, timeout, cancellationToken);
            return result.First();
        }

        public async Task<TEntity> UpdateAsync(string to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(to, request, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Fully specified tagged single-item update.
        /// </summary>
        public async Task<TEntity> UpdateAsync(string to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(to, request, timeout, cancellationToken);
            return result.First();
        }

        /// <summary>
        /// Tagged single-item delete. The reply is read into a local and then ignored.
        /// </summary>
        public async Task DeleteAsync(TEntity item, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(request, cancellationToken);
        }

        public async Task DeleteAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(request, timeout, cancellationToken);
        }

        public async Task DeleteAsync(string to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(to, request, cancellationToken);
        }

        /// <summary>
        /// Fully specified tagged single-item delete.
        /// </summary>
        public async Task DeleteAsync(string to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = new[] { item }, Tag = tag };
            var result = await SaveChangesAsync(to, request, timeout, cancellationToken);
        }

        /// <summary>
        /// Batch create: the caller's array is placed in Create as is, with no copy, and the whole
        /// reply array is returned unchanged. An empty input array is sent as is; this code does
        /// not check for it.
        /// </summary>
        public async Task<TEntity[]> CreateAsync(TEntity[] items, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = items, Tag = tag };
            return await SaveChangesAsync(request, cancellationToken);
        }

        public async Task<TEntity[]> CreateAsync(TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = items, Tag = tag };
            return await SaveChangesAsync(request, timeout, cancellationToken);
        }

        public async Task<TEntity[]> CreateAsync(string to, TEntity[] items, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = items, Tag = tag };
            return await SaveChangesAsync(to, request, cancellationToken);
        }

        /// <summary>
        /// Fully specified batch create, passing the array and tag straight through.
        /// </summary>
        public async Task<TEntity[]> CreateAsync(string to, TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Create = items, Tag = tag };
            return await SaveChangesAsync(to, request, timeout, cancellationToken);
        }

        /// <summary>
        /// Batch update: the array goes in Update and the full reply is returned, so callers match
        /// reply entries to inputs themselves.
        /// </summary>
        public async Task<TEntity[]> UpdateAsync(TEntity[] items, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = items, Tag = tag };
            return await SaveChangesAsync(request, cancellationToken);
        }

        public async Task<TEntity[]> UpdateAsync(TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = items, Tag = tag };
            return await SaveChangesAsync(request, timeout, cancellationToken);
        }

        public async Task<TEntity[]> UpdateAsync(string to, TEntity[] items, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = items, Tag = tag };
            return await SaveChangesAsync(to, request, cancellationToken);
        }

        public async Task<TEntity[]> UpdateAsync(string to, TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Update = items, Tag = tag };
            return await SaveChangesAsync(to, request, timeout, cancellationToken);
        }

        /// <summary>
        /// Batch delete: the array goes in Delete. The SaveChanges reply is awaited only so that
        /// failures surface, and its value is dropped.
        /// </summary>
        public async Task DeleteAsync(TEntity[] items, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = items, Tag = tag };
            await SaveChangesAsync(request, cancellationToken);
        }

        public async Task DeleteAsync(TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = items, Tag = tag };
            await SaveChangesAsync(request, timeout, cancellationToken);
        }

        public async Task DeleteAsync(string to, TEntity[] items, string tag, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = items, Tag = tag };
            await SaveChangesAsync(to, request, cancellationToken);
        }

        /// <summary>
        /// Fully specified batch delete.
        /// </summary>
        public async Task DeleteAsync(string to, TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            Request_SaveChanges request = new Request_SaveChanges() { Delete = items, Tag = tag };
            await SaveChangesAsync(to, request, timeout, cancellationToken);
        }

        /// <summary>
        /// Request shape with a filter string, an item and a tag, implementing IObjectWithTag. The
        /// GetOrCreate methods below build MessageBusEntityGetOrCreate instead.
        /// </summary>
        class Request_GetOrCreate:IObjectWithTag
        {
            public string Where {get;set;}
            public TEntity Item {get;set;}

            public string Tag {get;set;}
        }

        /// <summary>
        /// Sends the filter string, the item and the tag as one "GetOrCreate" request. The reply is
        /// a create-result object rather than a bare entity, and this method returns it as
        /// received.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityGetOrCreate<TEntity> {Where=where,Item = item,Tag=tag};
            return await MessageBus.GetResponseAsync<MessageBusEntityGetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(null, TopicName, $"{ContextName}.{EntityName}.GetOrCreate", request, null, cancellationToken);
        }
        /// <summary>
        /// "GetOrCreate" with a timeout and a null target.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string where, TEntity item,string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityGetOrCreate<TEntity> { Where = where, Item = item, Tag = tag };
            return await MessageBus.GetResponseAsync<MessageBusEntityGetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(null, TopicName, $"{ContextName}.{EntityName}.GetOrCreate", request, timeout, cancellationToken);
        }

        /// <summary>
        /// "GetOrCreate" addressed to the target `to`.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string to, string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityGetOrCreate<TEntity> { Where = where, Item = item, Tag = tag };
            return await MessageBus.GetResponseAsync<MessageBusEntityGetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(to, TopicName, $"{ContextName}.{EntityName}.GetOrCreate", request, null, cancellationToken);
        }

        /// <summary>
        /// Fully specified "GetOrCreate" overload; the shorter ones pass null for `to` or the
        /// timeout.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string to, string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityGetOrCreate<TEntity> { Where = where, Item = item, Tag = tag };
            return await MessageBus.GetResponseAsync<MessageBusEntityGetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(to, TopicName, $"{ContextName}.{EntityName}.GetOrCreate", request, timeout, cancellationToken);
        }

        /// <summary>
        /// Request shape with an item and a tag, implementing IObjectWithTag. The UpdateOrCreate
        /// methods below build MessageBusEntityUpdateOrCreate instead.
        /// </summary>
        class Request_UpdateOrCreate:IObjectWithTag
        {
            public TEntity Item { get; set; }

            public string Tag { get; set; }
        }

        /// <summary>
        /// Builds a MessageBusEntityUpdateOrCreate carrying the item and tag, and sends it as
        /// "UpdateOrCreate". The reply is the same create-result type that GetOrCreate returns.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityUpdateOrCreate<TEntity> { Item = item, Tag = tag };
            return await MessageBus.GetResponseAsync<MessageBusEntityUpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(null, TopicName, $"{ContextName}.{EntityName}.UpdateOrCreate", request, null, cancellationToken);
        }

        /// <summary>
        /// "UpdateOrCreate" with a timeout and a null target.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityUpdateOrCreate<TEntity> { Item = item, Tag = tag };
            return await MessageBus.GetResponseAsync<MessageBusEntityUpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(null, TopicName, $"{ContextName}.{EntityName}.UpdateOrCreate", request, timeout, cancellationToken);
        }

        /// <summary>
        /// "UpdateOrCreate" sent to the target `to` with no timeout.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string to, string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityUpdateOrCreate<TEntity> { Item = item, Tag = tag };
            return await MessageBus.GetResponseAsync<MessageBusEntityUpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(to, TopicName, $"{ContextName}.{EntityName}.UpdateOrCreate", request, null, cancellationToken);
        }

        /// <summary>
        /// Fully specified "UpdateOrCreate" overload.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string to, string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityUpdateOrCreate<TEntity> { Item = item, Tag = tag };
            return await MessageBus.GetResponseAsync<MessageBusEntityUpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(to, TopicName, $"{ContextName}.{EntityName}.UpdateOrCreate", request, timeout, cancellationToken);
        }


        /// <summary>
        /// Request shape with an item and a tag, implementing IObjectWithTag. The DeleteIfExists
        /// methods build MessageBusEntityDeleteIfExists instead.
        /// </summary>
        class Request_DeleteIfExists:IObjectWithTag
        {
            public TEntity Item { get; set; }
            public string Tag { get; set; }
        }

        /// <summary>
        /// Sends the item and tag as "DeleteIfExists". It uses the GetResponseAsync overload that
        /// takes only the request type, so no typed reply comes back and the task just completes or
        /// faults.
        /// </summary>
        public async Task DeleteIfExistsAsync(string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityDeleteIfExists<TEntity> { Item = item, Tag = tag };
            await MessageBus.GetResponseAsync<MessageBusEntityDeleteIfExists<TEntity>>(null, TopicName, $"{ContextName}.{EntityName}.DeleteIfExists", request, null, cancellationToken);
        }

        /// <summary>
        /// "DeleteIfExists" with a timeout and a null target.
        /// </summary>
        public async Task DeleteIfExistsAsync(string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityDeleteIfExists<TEntity> { Item = item, Tag = tag };
            await MessageBus.GetResponseAsync<MessageBusEntityDeleteIfExists<TEntity>>(null, TopicName, $"{ContextName}.{EntityName}.DeleteIfExists", request, timeout, cancellationToken);
        }

        /// <summary>
        /// "DeleteIfExists" addressed to the target `to`.
        /// </summary>
        public async Task DeleteIfExistsAsync(string to, string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityDeleteIfExists<TEntity> { Item = item, Tag = tag };
            await MessageBus.GetResponseAsync<MessageBusEntityDeleteIfExists<TEntity>>(to, TopicName, $"{ContextName}.{EntityName}.DeleteIfExists", request, null, cancellationToken);
        }

        /// <summary>
        /// Fully specified "DeleteIfExists" overload; as with the others, omitted target and
        /// timeout become null.
        /// </summary>
        public async Task DeleteIfExistsAsync(string to, string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new MessageBusEntityDeleteIfExists<TEntity> { Item = item, Tag = tag };
            await MessageBus.GetResponseAsync<MessageBusEntityDeleteIfExists<TEntity>>(to, TopicName, $"{ContextName}.{EntityName}.DeleteIfExists", request, timeout, cancellationToken);
        }

    }

}
