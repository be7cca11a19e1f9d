using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    /// <summary>
    /// Internal service bus API
    /// </summary>
    public interface IMessageBusInternal : IMessageBus
    {
        /// <summary>
        /// Gets all filters that are part of the message flow
        /// </summary>
        IMessageBusFilter[] Filters { get; }

        /// <summary>
        /// Gets the service bus message factory
        /// </summary>
        IMessageBusFactory Factory { get; }

        /// <summary>
        /// Notifies all host registration changes
        /// </summary>
        void RaiseRegistrationChanges(TransportRegistrationChange changes);

        /// <summary>
        /// Adds the transport to the service bus
        /// </summary>
        void AddTransport(IMessageBusTransport transport);

        /// <summary>
        /// Removes the transport from the service bus
        /// </summary>
        void RemoveTransport(IMessageBusTransport transport);

        /// <summary>
        /// Records a subscription for the header's topic and subject; name separates several
        /// subscriptions on one header.
        /// </summary>
        void AddSubscription(MessageHeader messageHeader, string? name = null, object? data = null);

        /// <summary>
        /// The name must match the one used when adding for the right entry to be removed.
        /// </summary>
        void RemoveSubscription(MessageHeader messageHeader, string? name = null);

        /// <summary>
        /// Returns a snapshot array of the entries for which selection returns true.
        /// </summary>
        SubscriptionInfo[] GetSubscriptions(Func<SubscriptionInfo, bool> selection);

        /// <summary>
        /// Check whether the message is a duplicate and saves the <paramref name="header"/>.
        /// </summary>
        bool IsDuplicate(MessageHeader header);

        /// <summary>
        /// Processes an incoming message
        /// </summary>
        Task ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken);

        /// <summary>
        /// Handles an incoming connection report
        /// </summary>
        void DispatchConnectionReport(IncomingMessage report);

        /// <summary>
        /// Registers a new subect handler
        /// </summary>
        void AddSubjectHandler(MessageType type, string topic, string subject, SubjectHandlerDelegate handler);
    }
}
