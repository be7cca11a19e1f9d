/*
 * Turns typed create, read, update and delete calls for one entity type into request-response
 * calls on a message bus, and exposes that topic's change notifications as an observable. The
 * constructor builds one topic name from the entity type, creates the notification subject on that
 * topic and registers the topic as outgoing. Every operation method then calls the bus on that
 * same topic and differs only in the operation name string, the payload it sends and the type it
 * reads back. Operations that carry a tag, a filter or several items wrap them in small nested
 * request classes. Each of the fourteen operations has six overloads: no recipients, one recipient
 * or an array of recipients, each with or without a timeout.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Implementation;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Data
{
    /// <summary>
    /// Abstract, so a concrete subclass must close TEntity. The class constraint keeps TEntity a
    /// reference type, which also satisfies the class constraint on the nested request types. The
    /// three readonly fields are the only state; they are set in the constructor and every method
    /// only reads them. No parameter in any overload is optional, so each call must pass a
    /// CancellationToken, and CancellationToken.None opts out of cancellation.
    /// </summary>
    public abstract class MessageBusDataClient<TEntity> : IMessageBusDataClient<TEntity> where TEntity : class
    {
        #region DataService specific implemenation

        /// <summary>
        /// The bus that carries every request. It is stored without a null check, so a null bus
        /// makes the constructor throw by the time it registers the topic.
        /// </summary>
        readonly IMessageBus MessageBus;
        /// <summary>
        /// One subject per client instance, created in the constructor and handed out to every
        /// subscriber of ChangeNotificationObservable. It is bound to the same topic the requests
        /// use.
        /// </summary>
        readonly MessageBusClientSubject<ChangeNotification<TEntity>> Subject_MessageBusDataService_ChangeNotificationObservable;
        /// <summary>
        /// Used by every request and by the subject, so all traffic for one entity type goes
        /// through this single topic string.
        /// </summary>
        readonly string TopicName;
        /// <summary>
        /// The order inside matters: TopicName must be assigned before the subject is created and
        /// before the topic is registered, because both read the field. If the subject were created
        /// first it would receive the field's default null.
        /// </summary>
        public MessageBusDataClient(IMessageBus messageBus)
        {
            MessageBus = messageBus;
            // Uses the simple type name without its namespace. Example: an entity class Order
            // gives "MessageBusDataService_Order" whatever its namespace, so two entity types
            // named Order in different namespaces share one topic. For a generic entity type, Name
            // carries the arity suffix, so Wrapper<X> gives "MessageBusDataService_Wrapper`1" for
            // any X.
            TopicName = "MessageBusDataService_" + typeof(TEntity).Name;
            // The third argument is a string literal, so renaming the property below does not
            // change the name the subject is bound to.
            Subject_MessageBusDataService_ChangeNotificationObservable = new MessageBusClientSubject<ChangeNotification<TEntity>>(MessageBus, TopicName, "ChangeNotificationObservable");
            // Registers the topic with the bus as one this client sends on. The version string is
            // a literal passed exactly as written.
            MessageBus.AddSupportedOutgoingTopic(TopicName, "3.0");
        }

        /// <summary>
        /// Expression-bodied, so every read returns the same subject instance typed as IObservable.
        /// Callers can subscribe through this property but cannot push values into the subject.
        /// Nothing here filters notifications by operation or tag.
        /// </summary>
        public IObservable<ChangeNotification<TEntity>> ChangeNotificationObservable => Subject_MessageBusDataService_ChangeNotificationObservable;

        //+++++++++++++++++++++++++++++++++++ CreateAsync ++++++++++++++++++++++++++

        public async Task<TEntity> CreateAsync(TEntity item, CancellationToken cancellationToken)
        {
            // Untargeted form without a timeout. It passes null for both the recipient array and
            // the timeout, leaving both to the bus, and sends the entity itself as the body under
            // the operation name "Create". The returned TEntity is whatever the reply carries, not
            // the argument object. A fault or cancellation from the bus is rethrown by the await.
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(null, TopicName, "Create", item, null, cancellationToken);
            return result;
        }

        /// <summary>
        /// Forwards the caller's timeout, and a null TimeSpan? here matches the overload without
        /// one. A literal null as the second argument is ambiguous with CreateAsync(item, tag,
        /// token), because both string and TimeSpan? accept null. Cast the null to pick an
        /// overload.
        /// </summary>
        public async Task<TEntity> CreateAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(null, TopicName, "Create", item, timeout, cancellationToken);
            return result;
        }

        /// <summary>
        /// Single-recipient form. It wraps the one name in a new one-element array so it can use
        /// the same array-based bus call. The name itself is not checked.
        /// </summary>
        public async Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity item, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(new[] { to }, TopicName, "Create", item, null, cancellationToken);
            return result;
        }

        /// <summary>
        /// Same null ambiguity as the untargeted pair: a literal null in the third position also
        /// matches the tagged CreateAsync(to, item, tag, token).
        /// </summary>
        public async Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(new[] { to }, TopicName, "Create", item, timeout, cancellationToken);
            return result;
        }

        /// <summary>
        /// Passes the caller's array straight to the bus without copying or checking it, so a null
        /// array, an empty array or duplicate names reach the bus as given.
        /// </summary>
        public async Task<TEntity> CreateAsync(MessageBusTransportName[] to, TEntity item, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(to, TopicName, "Create", item, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> CreateAsync(MessageBusTransportName[] to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            // The fullest form, with recipients and a timeout. The other five Create overloads
            // fill these same argument slots with null or a one-element array.
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(to, TopicName, "Create", item, timeout, cancellationToken);
            return result;
        }
        //+++++++++++++++++++++++++++++++++++ UpdateAsync ++++++++++++++++++++++++++

        public async Task<TEntity> UpdateAsync(TEntity item, CancellationToken cancellationToken)
        {
            // Same shape as Create but with the operation name "Update". The result is read back
            // as a TEntity, so the caller gets the object the reply carries rather than the one it
            // passed in.
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(null, TopicName, "Update", item, null, cancellationToken);
            return result;
        }

        /// <summary>
        /// Update has the same null ambiguity as Create: UpdateAsync(item, null, token) matches
        /// both this overload and the tagged UpdateAsync(item, tag, token).
        /// </summary>
        public async Task<TEntity> UpdateAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(null, TopicName, "Update", item, timeout, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity item, CancellationToken cancellationToken)
        {
            // The one-element array is built anew on each call, so nothing is shared between
            // concurrent calls.
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(new[] { to }, TopicName, "Update", item, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(new[] { to }, TopicName, "Update", item, timeout, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity item, CancellationToken cancellationToken)
        {
            // The recipient array is passed through unchanged, as in the Create array forms.
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(to, TopicName, "Update", item, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(to, TopicName, "Update", item, timeout, cancellationToken);
            return result;
        }
        //+++++++++++++++++++++++++++++++++++ DeleteAsync ++++++++++++++++++++++++++

        public async Task DeleteAsync(TEntity item, CancellationToken cancellationToken)
        {
            // Uses GetResponseAsync with one type argument, so only the request type is given and
            // no reply value is read. The await still waits for the call to finish, so the
            // returned task completes only when the bus call does, and it faults if that call
            // throws.
            await MessageBus.GetResponseAsync<TEntity>(null, TopicName, "Delete", item, null, cancellationToken);
        }

        /// <summary>
        /// A literal null second argument is ambiguous here too, with DeleteAsync(item, tag,
        /// token).
        /// </summary>
        public async Task DeleteAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            await MessageBus.GetResponseAsync<TEntity>(null, TopicName, "Delete", item, timeout, cancellationToken);
        }

        public async Task DeleteAsync(MessageBusTransportName to, TEntity item, CancellationToken cancellationToken)
        {
            // The single recipient is wrapped in a one-element array, as in the other targeted
            // overloads.
            await MessageBus.GetResponseAsync<TEntity>(new[] { to }, TopicName, "Delete", item, null, cancellationToken);
        }

        public async Task DeleteAsync(MessageBusTransportName to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            await MessageBus.GetResponseAsync<TEntity>(new[] { to }, TopicName, "Delete", item, timeout, cancellationToken);
        }

        public async Task DeleteAsync(MessageBusTransportName[] to, TEntity item, CancellationToken cancellationToken)
        {
            // Null or empty recipient arrays are passed on as given; this method does not check
            // them.
            await MessageBus.GetResponseAsync<TEntity>(to, TopicName, "Delete", item, null, cancellationToken);
        }

        public async Task DeleteAsync(MessageBusTransportName[] to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            await MessageBus.GetResponseAsync<TEntity>(to, TopicName, "Delete", item, timeout, cancellationToken);
        }

        //+++++++++++++++++++++++++++++++++++ CreateTaggedAsync ++++++++++++++++++++++++++

        public async Task<TEntity> CreateAsync(TEntity item, string tag, CancellationToken cancellationToken)
        {
            // Tagged form of Create. The item and the tag travel together in one wrapper object,
            // and the operation name becomes "CreateTagged", so a receiver tells the two apart by
            // that string rather than by the shape of the payload. A null tag is sent as null
            // because nothing here validates it.
            var request = new Request_MessageBusDataService_CreateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            // The first type argument must be the wrapper type, because the wrapper is what is
            // sent. The reply is still read as a plain TEntity.
            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateTagged<TEntity>, TEntity>(null, TopicName, "CreateTagged", request, null, cancellationToken);
            return result;
        }

        /// <summary>
        /// Tag and timeout are both given. The argument count, four with the token, separates this
        /// overload from the three-argument untagged timeout form.
        /// </summary>
        public async Task<TEntity> CreateAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateTagged<TEntity>, TEntity>(null, TopicName, "CreateTagged", request, timeout, cancellationToken);
            return result;
        }

        /// <summary>
        /// The recipient is wrapped only at the bus call. The wrapper holds just item and tag, so
        /// recipients are never part of the payload.
        /// </summary>
        public async Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateTagged<TEntity>, TEntity>(new[] { to }, TopicName, "CreateTagged", request, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateTagged<TEntity>, TEntity>(new[] { to }, TopicName, "CreateTagged", request, timeout, cancellationToken);
            return result;
        }

        /// <summary>
        /// The array of recipients is passed on as given, next to a freshly built wrapper.
        /// </summary>
        public async Task<TEntity> CreateAsync(MessageBusTransportName[] to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateTagged<TEntity>, TEntity>(to, TopicName, "CreateTagged", request, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> CreateAsync(MessageBusTransportName[] to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateTagged<TEntity>, TEntity>(to, TopicName, "CreateTagged", request, timeout, cancellationToken);
            return result;
        }

        //+++++++++++++++++++++++++++++++++++ UpdateTaggedAsync ++++++++++++++++++++++++++

        public async Task<TEntity> UpdateAsync(TEntity item, string tag, CancellationToken cancellationToken)
        {
            // Follows the tagged Create path with the operation name "UpdateTagged". A new wrapper
            // is built on every call, so concurrent calls never share a request object.
            var request = new Request_MessageBusDataService_UpdateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            // The reply is read as TEntity, the same as for the untagged Update.
            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateTagged<TEntity>, TEntity>(null, TopicName, "UpdateTagged", request, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateTagged<TEntity>, TEntity>(null, TopicName, "UpdateTagged", request, timeout, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            // The one-recipient wrapping matches the tagged Create overloads.
            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateTagged<TEntity>, TEntity>(new[] { to }, TopicName, "UpdateTagged", request, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateTagged<TEntity>, TEntity>(new[] { to }, TopicName, "UpdateTagged", request, timeout, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateTagged<TEntity>, TEntity>(to, TopicName, "UpdateTagged", request, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateTagged<TEntity>, TEntity>(to, TopicName, "UpdateTagged", request, timeout, cancellationToken);
            return result;
        }

        //+++++++++++++++++++++++++++++++++++ DeleteTaggedAsync ++++++++++++++++++++++++++

        public async Task DeleteAsync(TEntity item, string tag, CancellationToken cancellationToken)
        {
            // Wrapper for a tagged delete under the operation name "DeleteTagged". As with the
            // untagged delete, no reply value is read.
            var request = new Request_MessageBusDataService_DeleteTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            // Only the wrapper type is given as a type argument, so the call completes without a
            // typed result.
            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteTagged<TEntity>>(null, TopicName, "DeleteTagged", request, null, cancellationToken);
        }

        public async Task DeleteAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteTagged<TEntity>>(null, TopicName, "DeleteTagged", request, timeout, cancellationToken);
        }

        public async Task DeleteAsync(MessageBusTransportName to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteTagged<TEntity>>(new[] { to }, TopicName, "DeleteTagged", request, null, cancellationToken);
        }

        public async Task DeleteAsync(MessageBusTransportName to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteTagged<TEntity>>(new[] { to }, TopicName, "DeleteTagged", request, timeout, cancellationToken);
        }

        public async Task DeleteAsync(MessageBusTransportName[] to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteTagged<TEntity>>(to, TopicName, "DeleteTagged", request, null, cancellationToken);
        }

        public async Task DeleteAsync(MessageBusTransportName[] to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteTagged<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteTagged<TEntity>>(to, TopicName, "DeleteTagged", request, timeout, cancellationToken);
        }

        //+++++++++++++++++++++++++++++++++++ CreateManyAsync ++++++++++++++++++++++++++

        public async Task CreateManyAsync(TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            // Sends the whole array in one request under "CreateMany". None of the Many operations
            // has an untagged form, so every call carries a tag. The array reference goes into the
            // wrapper as it is: an empty or null array is not rejected here, and no per-item
            // result comes back because no reply value is read.
            var request = new Request_MessageBusDataService_CreateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateMany<TEntity>>(null, TopicName, "CreateMany", request, null, cancellationToken);
        }

        /// <summary>
        /// The single timeout covers the whole batch, because the batch is sent as one call and not
        /// one call per item.
        /// </summary>
        public async Task CreateManyAsync(TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateMany<TEntity>>(null, TopicName, "CreateMany", request, timeout, cancellationToken);
        }

        public async Task CreateManyAsync(MessageBusTransportName to, TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateMany<TEntity>>(new[] { to }, TopicName, "CreateMany", request, null, cancellationToken);
        }

        public async Task CreateManyAsync(MessageBusTransportName to, TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateMany<TEntity>>(new[] { to }, TopicName, "CreateMany", request, timeout, cancellationToken);
        }

        public async Task CreateManyAsync(MessageBusTransportName[] to, TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateMany<TEntity>>(to, TopicName, "CreateMany", request, null, cancellationToken);
        }

        public async Task CreateManyAsync(MessageBusTransportName[] to, TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_CreateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_CreateMany<TEntity>>(to, TopicName, "CreateMany", request, timeout, cancellationToken);
        }

        //+++++++++++++++++++++++++++++++++++ UpdateManyAsync ++++++++++++++++++++++++++

        public async Task UpdateManyAsync(TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            // Batch update under "UpdateMany", one request for all items. The array is neither
            // copied nor checked here before it is sent.
            var request = new Request_MessageBusDataService_UpdateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateMany<TEntity>>(null, TopicName, "UpdateMany", request, null, cancellationToken);
        }

        public async Task UpdateManyAsync(TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateMany<TEntity>>(null, TopicName, "UpdateMany", request, timeout, cancellationToken);
        }

        /// <summary>
        /// The recipient wrapping is the same as for every other single-recipient overload.
        /// </summary>
        public async Task UpdateManyAsync(MessageBusTransportName to, TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateMany<TEntity>>(new[] { to }, TopicName, "UpdateMany", request, null, cancellationToken);
        }

        public async Task UpdateManyAsync(MessageBusTransportName to, TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateMany<TEntity>>(new[] { to }, TopicName, "UpdateMany", request, timeout, cancellationToken);
        }

        public async Task UpdateManyAsync(MessageBusTransportName[] to, TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateMany<TEntity>>(to, TopicName, "UpdateMany", request, null, cancellationToken);
        }

        public async Task UpdateManyAsync(MessageBusTransportName[] to, TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateMany<TEntity>>(to, TopicName, "UpdateMany", request, timeout, cancellationToken);
        }

        //+++++++++++++++++++++++++++++++++++ DeleteManyAsync ++++++++++++++++++++++++++

        public async Task DeleteManyAsync(TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            // Batch delete under "DeleteMany". CreateMany, UpdateMany and DeleteMany differ only
            // in the wrapper type and the operation string.
            var request = new Request_MessageBusDataService_DeleteMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteMany<TEntity>>(null, TopicName, "DeleteMany", request, null, cancellationToken);
        }

        public async Task DeleteManyAsync(TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteMany<TEntity>>(null, TopicName, "DeleteMany", request, timeout, cancellationToken);
        }

        /// <summary>
        /// A batch delete sent to one named recipient. The array and the tag go into the wrapper
        /// unchanged.
        /// </summary>
        public async Task DeleteManyAsync(MessageBusTransportName to, TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteMany<TEntity>>(new[] { to }, TopicName, "DeleteMany", request, null, cancellationToken);
        }

        public async Task DeleteManyAsync(MessageBusTransportName to, TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteMany<TEntity>>(new[] { to }, TopicName, "DeleteMany", request, timeout, cancellationToken);
        }

        public async Task DeleteManyAsync(MessageBusTransportName[] to, TEntity[] item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteMany<TEntity>>(to, TopicName, "DeleteMany", request, null, cancellationToken);
        }

        public async Task DeleteManyAsync(MessageBusTransportName[] to, TEntity[] item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteMany<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteMany<TEntity>>(to, TopicName, "DeleteMany", request, timeout, cancellationToken);
        }

        //+++++++++++++++++++++++++++++++++++ GetOneAsync ++++++++++++++++++++++++++

        public async Task<TEntity> GetOneAsync(TEntity item, CancellationToken cancellationToken)
        {
            // Sends a whole TEntity as the request under "GetOne" and reads a TEntity back. This
            // code does not decide which fields of the argument the receiver uses to find a match.
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(null, TopicName, "GetOne", item, null, cancellationToken);
            return result;
        }

        /// <summary>
        /// GetOne has no tagged overload, so a null second argument is taken as the timeout without
        /// any ambiguity.
        /// </summary>
        public async Task<TEntity> GetOneAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(null, TopicName, "GetOne", item, timeout, cancellationToken);
            return result;
        }

        public async Task<TEntity> GetOneAsync(MessageBusTransportName to, TEntity item, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(new[] { to }, TopicName, "GetOne", item, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> GetOneAsync(MessageBusTransportName to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(new[] { to }, TopicName, "GetOne", item, timeout, cancellationToken);
            return result;
        }

        public async Task<TEntity> GetOneAsync(MessageBusTransportName[] to, TEntity item, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(to, TopicName, "GetOne", item, null, cancellationToken);
            return result;
        }

        public async Task<TEntity> GetOneAsync(MessageBusTransportName[] to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<TEntity, TEntity>(to, TopicName, "GetOne", item, timeout, cancellationToken);
            return result;
        }

        //+++++++++++++++++++++++++++++++++++ GetAsync ++++++++++++++++++++++++++

        public async Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusRestSelection select, CancellationToken cancellationToken)
        {
            // The only operation whose request is neither TEntity nor a wrapper: a
            // MessageBusRestSelection is sent and a MessageBusRestResults<TEntity> comes back,
            // both passed through unchanged.
            var result = await MessageBus.GetResponseAsync<MessageBusRestSelection, MessageBusRestResults<TEntity>>(null, TopicName, "Get", select, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusRestSelection select, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<MessageBusRestSelection, MessageBusRestResults<TEntity>>(null, TopicName, "Get", select, timeout, cancellationToken);
            return result;
        }

        public async Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusTransportName to, MessageBusRestSelection select, CancellationToken cancellationToken)
        {
            // Same typed selection and result, sent to one recipient through a one-element array.
            var result = await MessageBus.GetResponseAsync<MessageBusRestSelection, MessageBusRestResults<TEntity>>(new[] { to }, TopicName, "Get", select, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusTransportName to, MessageBusRestSelection select, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<MessageBusRestSelection, MessageBusRestResults<TEntity>>(new[] { to }, TopicName, "Get", select, timeout, cancellationToken);
            return result;
        }

        public async Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusTransportName[] to, MessageBusRestSelection select, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<MessageBusRestSelection, MessageBusRestResults<TEntity>>(to, TopicName, "Get", select, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusTransportName[] to, MessageBusRestSelection select, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var result = await MessageBus.GetResponseAsync<MessageBusRestSelection, MessageBusRestResults<TEntity>>(to, TopicName, "Get", select, timeout, cancellationToken);
            return result;
        }

        //+++++++++++++++++++++++++++++++++++ GetOrCreateAsync ++++++++++++++++++++++++++

        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            // Carries a where string along with the item and the tag. The @ prefix is only C#'s
            // verbatim identifier syntax, and the value is the plain where parameter. The reply is
            // read as a MessageBusDataCreateResult<TEntity> rather than a bare entity.
            var request = new Request_MessageBusDataService_GetOrCreate<TEntity>
            {
                where = @where,
                item = item,
                tag = tag
            };

            // Both type arguments differ from TEntity here, so changing the wrapper or the result
            // type means changing this line in all six overloads.
            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_GetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(null, TopicName, "GetOrCreate", request, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_GetOrCreate<TEntity>
            {
                where = @where,
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_GetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(null, TopicName, "GetOrCreate", request, timeout, cancellationToken);
            return result;
        }

        /// <summary>
        /// The parameter order is recipient first, then where, item and tag, which matches the
        /// position of the recipient in the other targeted overloads.
        /// </summary>
        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName to, string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_GetOrCreate<TEntity>
            {
                where = @where,
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_GetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(new[] { to }, TopicName, "GetOrCreate", request, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName to, string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_GetOrCreate<TEntity>
            {
                where = @where,
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_GetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(new[] { to }, TopicName, "GetOrCreate", request, timeout, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName[] to, string where, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_GetOrCreate<TEntity>
            {
                where = @where,
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_GetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(to, TopicName, "GetOrCreate", request, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName[] to, string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_GetOrCreate<TEntity>
            {
                where = @where,
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_GetOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(to, TopicName, "GetOrCreate", request, timeout, cancellationToken);
            return result;
        }
        //+++++++++++++++++++++++++++++++++++ UpdateOrCreateAsync ++++++++++++++++++++++++++

        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(TEntity item, string tag, CancellationToken cancellationToken)
        {
            // Like GetOrCreate but without a where string. The wrapper holds only item and tag,
            // and the reply type is the same MessageBusDataCreateResult<TEntity>.
            var request = new Request_MessageBusDataService_UpdateOrCreate<TEntity>
            {
                item = item,
                tag = tag
            };

            // The operation name "UpdateOrCreate" is the only thing on the wire that separates
            // this request from a tagged update, because both wrappers have the same two fields.
            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(null, TopicName, "UpdateOrCreate", request, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateOrCreate<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(null, TopicName, "UpdateOrCreate", request, timeout, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateOrCreate<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(new[] { to }, TopicName, "UpdateOrCreate", request, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateOrCreate<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(new[] { to }, TopicName, "UpdateOrCreate", request, timeout, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName[] to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateOrCreate<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(to, TopicName, "UpdateOrCreate", request, null, cancellationToken);
            return result;
        }

        public async Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName[] to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_UpdateOrCreate<TEntity>
            {
                item = item,
                tag = tag
            };

            var result = await MessageBus.GetResponseAsync<Request_MessageBusDataService_UpdateOrCreate<TEntity>, MessageBusDataCreateResult<TEntity>>(to, TopicName, "UpdateOrCreate", request, timeout, cancellationToken);
            return result;
        }

        //+++++++++++++++++++++++++++++++++++ DeleteIfExistsAsync ++++++++++++++++++++++++++

        public async Task DeleteIfExistsAsync(TEntity item, string tag, CancellationToken cancellationToken)
        {
            // Has the same wrapper fields as DeleteTagged but its own type and the operation
            // string "DeleteIfExists". As with the other deletes nothing is read back, so this
            // method does not tell the caller whether an item was removed.
            var request = new Request_MessageBusDataService_DeleteIfExists<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteIfExists<TEntity>>(null, TopicName, "DeleteIfExists", request, null, cancellationToken);
        }

        public async Task DeleteIfExistsAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteIfExists<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteIfExists<TEntity>>(null, TopicName, "DeleteIfExists", request, timeout, cancellationToken);
        }

        public async Task DeleteIfExistsAsync(MessageBusTransportName to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteIfExists<TEntity>
            {
                item = item,
                tag = tag
            };

            // The recipient wrapping matches the other single-recipient delete overloads.
            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteIfExists<TEntity>>(new[] { to }, TopicName, "DeleteIfExists", request, null, cancellationToken);
        }

        public async Task DeleteIfExistsAsync(MessageBusTransportName to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteIfExists<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteIfExists<TEntity>>(new[] { to }, TopicName, "DeleteIfExists", request, timeout, cancellationToken);
        }

        public async Task DeleteIfExistsAsync(MessageBusTransportName[] to, TEntity item, string tag, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteIfExists<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteIfExists<TEntity>>(to, TopicName, "DeleteIfExists", request, null, cancellationToken);
        }

        public async Task DeleteIfExistsAsync(MessageBusTransportName[] to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            var request = new Request_MessageBusDataService_DeleteIfExists<TEntity>
            {
                item = item,
                tag = tag
            };

            await MessageBus.GetResponseAsync<Request_MessageBusDataService_DeleteIfExists<TEntity>>(to, TopicName, "DeleteIfExists", request, timeout, cancellationToken);
        }

        #region DataService Request Models

        /// <summary>
        /// Payload shapes for the wrapped operations. They are sent as the request body, so the
        /// lower-case property names are the field names the service reads. Renaming a property
        /// changes the message shape. The types are nested and protected internal, so this class,
        /// its subclasses and the data server in this assembly, which reads them, can name them.
        /// </summary>
        protected internal class Request_MessageBusDataService_CreateTagged<T> where T : class
        {
            /// <summary>
            /// Each wrapper is nested in the generic client, so it is a separate type for each
            /// TEntity as well as for each T. Every method here closes T with TEntity.
            /// </summary>
            public T item { get; set; }
            public string tag { get; set; }
        }

        protected internal class Request_MessageBusDataService_UpdateTagged<T> where T : class
        {
            public T item { get; set; }
            public string tag { get; set; }
        }

        protected internal class Request_MessageBusDataService_DeleteTagged<T> where T : class
        {
            public T item { get; set; }
            public string tag { get; set; }
        }

        protected internal class Request_MessageBusDataService_CreateMany<T> where T : class
        {
            /// <summary>
            /// An array, unlike the single-item wrappers. Null or empty is not prevented here.
            /// </summary>
            public T[] item { get; set; }
            public string tag { get; set; }
        }

        protected internal class Request_MessageBusDataService_UpdateMany<T> where T : class
        {
            /// <summary>
            /// The same array field as CreateMany. A separate type keeps the batch update payload
            /// apart from the batch create one.
            /// </summary>
            public T[] item { get; set; }
            public string tag { get; set; }
        }

        protected internal class Request_MessageBusDataService_DeleteMany<T> where T : class
        {
            /// <summary>
            /// The same array and tag fields as the other batch wrappers.
            /// </summary>
            public T[] item { get; set; }
            public string tag { get; set; }
        }

       protected internal class Request_MessageBusDataService_GetOrCreate<T> where T : class
        {
            /// <summary>
            /// The filter text is sent as given. Its syntax is not checked on this side.
            /// </summary>
            public string where { get; set; }
            public T item { get; set; }
            public string tag { get; set; }
        }

        protected internal class Request_MessageBusDataService_UpdateOrCreate<T> where T : class
        {
            /// <summary>
            /// The same fields as the tagged update wrapper, yet a distinct type, so each operation
            /// has its own request class.
            /// </summary>
            public T item { get; set; }
            public string tag { get; set; }
        }

        protected internal class Request_MessageBusDataService_DeleteIfExists<T> where T : class
        {
            /// <summary>
            /// The same two fields as the DeleteTagged wrapper. Only the operation string and this
            /// type tell the two deletes apart.
            /// </summary>
            public T item { get; set; }
            public string tag { get; set; }
        }

        #endregion

        #endregion
    }
}
