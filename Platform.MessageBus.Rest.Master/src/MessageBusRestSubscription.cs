/*
 * Builds a subscription to a context's ".Changed" subject through chained calls. Filter, Tag, All
 * and IncludeChanges change the subscription request, while Where and Timeout shape the local
 * observable and the read timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Platform.MessageBus.CodeGen;


namespace Platform.MessageBus.Rest
{
    public class MessageBusRestSubscription : MessageBusSubscriptionEnumerable<MessageBusRestSubscriptionRequest, MessageBusRestChangeCollection, MessageBusRestSubscription>
    {
        /// <summary>
        /// The master must implement IMessageBusRestMaster, or the cast throws InvalidCastException
        /// before the base constructor runs.
        /// </summary>
        public MessageBusRestSubscription(IMessageBusTopicMaster master, string contextName) : base(master, contextName + ".Changed", new MessageBusRestSubscriptionRequest(), ((IMessageBusRestMaster)master).ChangedObservable)
        {
        }
        public MessageBusRestSubscription IncludeChanges(bool include = true) { base.Request.IncludeChanges = include; return this; }
        public MessageBusRestSubscription All() { base.Request.Where = null; return this; }
        public MessageBusRestSubscription Tag(string tag) { base.Request.Tags = base.Request.Tags.Add(tag); return this; }
        public MessageBusRestSubscription Filter(string entity, string filter)
        {
            // All resets Where to null; calling Filter again for the same entity replaces the
            // earlier filter.
            if (base.Request.Where == null) base.Request.Where = new Dictionary<string, string>();
            base.Request.Where[entity] = filter;
            return this;
        }
        /// <summary>
        /// Narrows only the observable on this side and leaves the request's Where map untouched.
        /// </summary>
        public MessageBusRestSubscription Where(System.Func<MessageBusRestChangeCollection, bool> where)
        {
            base.Observable = base.Observable.Where(where);
            return this;
        }
        public MessageBusRestSubscription Timeout(TimeSpan? timeout)
        {
            base.ReadTimeout = timeout;
            return this;
        }
    }
}
