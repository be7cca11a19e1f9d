 /*
  * Extension operators over message bus observables: a sender-filtered Subscribe that forwards to
  * the bus client subject, and four queries that turn a stream of TopicChanges into the names of
  * transports whose topic lists gained or lost a topic matching a pattern, gated by the local
  * transport's configured topics.
  */
 using Microsoft.Extensions.Logging;
using Platform.Extensions;
using System;
using System.Linq;
using System.Reactive.Linq;
using Platform.MessageBus.Implementation;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Abstract
{
    public static class IObservableExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source,
            MessageBusTransportName from,
            IObserver<T> observer)
        {
            // Only a MessageBusClientSubject can filter by sender, so any other source ends in
            // NotImplementedException rather than an unfiltered subscription.
            if(source is MessageBusClientSubject<T> )
            {
                return (source as MessageBusClientSubject<T>).Subscribe(from, observer);
            }
            throw new NotImplementedException("Subscribe with from filter is Only supported on MessageBus clients");
        }

        /// <summary>
        /// Pairs the transport's configured outgoing topics with the changes' incoming topics; each
        /// change with at least one matching added topic yields its Name once, however many topics
        /// match.
        /// </summary>
        public static IObservable<MessageBusTransportName> AllowedTopicAdded(this IObservable<TopicChanges> source, string topic)
        {
            return source.Where(r => r.Transport.ConfiguredOutgoingTopics.Any(t=>t.IsLike(topic)))
                .SelectMany(r => r.Changes.Where(c => c.AddedIncomingTopics.Any(t=>t.Name.IsLike(topic))))
                .Select(c => c.Name);

        }
        public static IObservable<MessageBusTransportName> AllowedTopicRemoved(this IObservable<TopicChanges> source, string topic)
        {
            return source.Where(r => r.Transport.ConfiguredOutgoingTopics.Any(t => t.IsLike(topic)))
                .SelectMany(r => r.Changes.Where(c => c.RemovedIncomingTopics.Any(t => t.Name.IsLike(topic))))
                .Select(c => c.Name);

        }
        /// <summary>
        /// Mirror of the allowed queries: configured incoming topics gate the record, and added or
        /// removed outgoing topics of each change select it.
        /// </summary>
        public static IObservable<MessageBusTransportName> AcceptedTopicAdded(this IObservable<TopicChanges> source, string topic)
        {
            return source.Where(r => r.Transport.ConfiguredIncomingTopics.Any(t => t.IsLike(topic)))
                .SelectMany(r => r.Changes.Where(c => c.AddedOutgoingTopics.Any(t => t.Name.IsLike(topic))))
                .Select(c => c.Name);

        }
        public static IObservable<MessageBusTransportName> AcceptedTopicRemoved(this IObservable<TopicChanges> source, string topic)
        {
            return source.Where(r => r.Transport.ConfiguredIncomingTopics.Any(t => t.IsLike(topic)))
                .SelectMany(r => r.Changes.Where(c => c.RemovedOutgoingTopics.Any(t => t.Name.IsLike(topic))))
                .Select(c => c.Name);

        }
    }
}
