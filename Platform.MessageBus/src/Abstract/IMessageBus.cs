using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.MessageBus.Implementation;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Abstract
{
    /// <summary>
    /// Cloud message bus
    /// </summary>
    public interface IMessageBus
    {
        /// <summary>
        /// Our own transport name
        /// </summary>
        MessageBusTransportName LocalName { get; set; }
        
        /// <summary>
        /// A list of filters that can intercept outbount/inbound messages
        /// </summary>
        IReadOnlyList<IMessageBusFilter> Filters { get; }
        
        /// <summary>
        /// Raised when a new incoming message has arrived
        /// </summary>
        IObservable<IncomingMessage> IncomingMessages { get; } 

        /// <summary>
        /// Raised when a new outoging message has arrived
        /// </summary>
        IObservable<OutgoingMessage> OutgoingMessages { get; }

        /// <summary>
        /// Options for this bus
        /// </summary>
        MessageBusOptions Options { get; }
        
        /// <summary>
        /// Get a change list when new subscriptions happen
        /// </summary>
        IObservable<SubscriptionInfo> SubscriptionsChange { get;  }  
        
        /// <summary>
        /// Add a new subscription for another topic
        /// </summary>
        void AddSubscription(string topic, string subject);

        /// <summary>
        /// Remove a subscription for another topic
        /// </summary>
        void RemoveSubscription(string topic, string subject);

        /// <summary>
        /// Get all subscriptions from a particular transport
        /// </summary>
        SubscriptionInfo[] GetSubscriptions(IMessageBusTransport transport);

        /// <summary>
        /// Get a change list when new supported topics are added
        /// </summary>
        IObservable<string> SupportedTopicsChange { get; }

        /// <summary>
        /// Add a supported incoming topic
        /// </summary>
        void AddSupportedIncomingTopic(string topic, string version);

        /// <summary>
        /// Add a supported outgoing topic
        /// </summary>
        void AddSupportedOutgoingTopic(string topic, string version);

        /// <summary>
        /// Get a change list when new supported topics are added
        /// </summary>
        IObservable<TopicChanges> TopicsChange { get; }

        /// <summary>
        /// Raise a change in topics
        /// </summary>
        /// <param name="transport">Topic changes affecting supported topics or subscriptions</param>
        void RaiseRegistrationChanges(TopicChanges transport); 
        
        /// <summary>
        /// Get what has changed from a transport
        /// </summary>
        RegistrationInfo[] GetRegistrationInfo(IMessageBusTransport transport); 
        
        /// <summary>
        /// Add a new service located
        /// </summary>
        void AddTransport(IMessageBusTransport transport, CancellationToken cancellationToken);

        /// <summary>
        /// A service has gone offline
        /// </summary>
        void RemoveTransport(IMessageBusTransport transport);

        /// <summary>
        /// Get al; transports
        /// </summary>
        IMessageBusTransport[] GetTransports(Func<IMessageBusTransport, bool> selection = null); 
        
        /// <summary>
        /// Wait until at least one instance of a oartficular type is go
        /// </summary>
        Task<IMessageBusTransport[]> WaitForTransportAsync(IMessage message, TimeSpan? timeout, CancellationToken cancellationToken); 
        
        /// <summary>
        /// Wait until at least one instance of a decveice is go
        /// </summary>
        Task<IMessageBusTransport[]> WaitForTransportAsync(Func<IMessageBusTransport, bool> transport, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Send a command to a particular instance
        /// </summary>
        Task SendCommandAsync(MessageBusTransportName[] to, string topic, string subject, CancellationToken cancellationToken);
        
        /// <summary>
        /// Send a command to a particular instance
        /// </summary>
        Task SendCommandAsync<T>(MessageBusTransportName[] to, string topic, string subject, T content, CancellationToken cancellationToken);

        /// <summary>
        /// Send a command to a particular instance of a given type
        /// </summary> 
        Task GetResponseAsync(MessageBusTransportName[] to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken);
        
        /// <summary>
        /// Send a command to a particular instance of a given type
        /// </summary> 
        Task<R> GetResponseAsync<R>(MessageBusTransportName[] to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken);
        
        /// <summary>
        /// Send a command to a particular instance of a given type
        /// </summary> 
        Task GetResponseAsync<T>(MessageBusTransportName[] to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken);
        
        /// <summary>
        /// Send a command to a particular instance of a given type
        /// </summary>
        Task<R> GetResponseAsync<T, R>(MessageBusTransportName[] to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Send a notification to a topic 
        /// </summary>
        Task SendNotificationAsync<T>(string topic, string subject, T content, CancellationToken cancellationToken);
        
        /// <summary>
        /// Send a notification to a topic 
        /// </summary>
        Task SendNotificationAsync<T>(MessageBusTransportName[] to, string topic, string subject, T content, CancellationToken cancellationToken); 

        /// <summary>
        /// Send a response to an incoming request
        /// </summary>
        Task SendResponseAsync(IncomingMessage request, CancellationToken cancellationToken);
        
        /// <summary>
        /// Send a response to an incoming request
        /// </summary>
        Task SendResponseAsync<T>(IncomingMessage request, T content, CancellationToken cancellationToken);

        /// <summary>
        /// Send an error notification to a transport
        /// </summary>
        Task SendErrorResponseAsync(IncomingMessage request, Exception ex, CancellationToken cancellationToken);

        /// <summary>
        /// If we don't need a response we can just send a message. If we don't get a response within a certain
        /// period of time we will throw an exception
        /// </summary>
        Task SendMessageAsync(IEnumerable<IMessageBusTransport> transports, Message message, CancellationToken cancellationToken);
      
        /// <summary>
        /// If we don't need a response we can just send a message. If we don't get a response within a certain
        /// period of time we will throw an exception
        /// </summary>
        Task SendMessageAsync<T>(IEnumerable<IMessageBusTransport> transports, Message<T> message, CancellationToken cancellationToken);
        
        /// <summary>
        /// If we don't need a response we can just send a message. If we don't get a response within a certain
        /// period of time we will throw an exception
        /// </summary>
        Task SendMessageAsync(IEnumerable<IMessageBusTransport> transports, byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Try decoding content
        /// </summary>
        T GetContent<T>(IncomingMessage message); 

        /// <summary>
        /// Deal with an incoming command
        /// </summary>
        Task ProcessIncomingCommandAsync(IncomingMessage msg, CancellationToken cancellationToken, Func<CancellationToken, Task> processor);
        
        /// <summary>
        /// Deal with an incoming message that is a question or "Request"
        /// </summary>
        Task ProcessIncomingRequestAsync(IncomingMessage msg, CancellationToken cancellationToken, Func<CancellationToken, Task> processor);

        /// <summary>
        /// Deal with an incoming message that is a question or "Request"
        /// </summary>
        Task ProcessIncomingRequestAsync<T>(IncomingMessage msg, CancellationToken cancellationToken, Func<CancellationToken, Task<T>> processor);
    }
}
