/*
 * Defines the message kinds and the transport abstraction: a named link, flagged as client or not,
 * that holds its host registrations, sends messages whose content is already encoded, and
 * disconnects. The transport host extends the bus host with filters, transport addition and
 * removal, duplicate checks, and entry points for incoming messages and connection reports.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

namespace Platform.MessageBus.Abstract {

    /// <summary>
    /// None is the enum's default value, 0.
    /// </summary>
    public enum MessageType {
        None,
        Command,
        Request,
        Response,
        Event
    }

    public interface IMessageBusTransport {

        IMessageBusConverter Converter { get; }

        string Name { get; }
        bool IsClient { get; }

        HostRegistration[] Registrations { get; }


        /// <summary>
        /// Takes a header for selecting registrations, unlike the Registrations property.
        /// </summary>
        IEnumerable<HostRegistration> GetRegistrations(MessageHeader header);

        Task DisconnectAsync(CancellationToken cancellationToken);
        Task WaitUntilFinishedAsync();

        /// <summary>
        /// Content arrives as a string, so typed content must be encoded first, for example through
        /// Converter.
        /// </summary>
        Task SendMessageAsync(MessageHeader header, string content, CancellationToken cancellationToken);
    }

    public interface IMessageBusTransportHost : IMessageBusHost {

        IMessageBusFilter[] Filters { get; }

        void RaiseRegistrationChanges(TransportRegistrationChange changes);

        void AddTransport(IMessageBusTransport transport);
        void RemoveTransport(IMessageBusTransport transport);

        /// <summary>
        /// The handler is created within the supplied service scope and is given the incoming
        /// message.
        /// </summary>
        TService CreateSubjectHandler<TService>(IServiceScope scope, IncomingMessage message) where TService : IMessageBusSubjectHandler;

        /// <summary>
        /// The check works from the header alone.
        /// </summary>
        bool IsDuplicate(MessageHeader header);

        Task ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken);

        void DispatchConnectionReport(IncomingMessage report);
    }
}
