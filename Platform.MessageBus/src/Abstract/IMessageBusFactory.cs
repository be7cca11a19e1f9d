/*
 * Central source of the bus's infrastructure objects and of new messages. The message builders
 * differ by type: commands and events take a list of recipients, requests take a single recipient,
 * and responses are built from the request's header. Each builder has an untyped overload and a
 * generic overload that carries content.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.MessageBus.Models;
using Platform.Services.Abstract;
using System.Collections.Generic;
using System.Text.Json;

namespace Platform.MessageBus.Abstract {
    public interface IMessageBusFactory {

        T CreateTransport<T>() where T : IMessageBusTransport;
        IEnumerable<IMessageBusListener> CreateListeners();
        IEnumerable<IMessageBusConnector> CreateConnectors();
        IEnumerable<IMessageBusFilter> GetFilters();
        IMessageBusConverter GetConverter();
        IServiceScopeFactory GetScopeFactory();
        /// <summary>
        /// The type parameter must be MessageBusOptions or a type derived from it.
        /// </summary>
        IOptionsMonitor<TOptions> GetOptionsMonitor<TOptions>() where TOptions : MessageBusOptions;
        IClockService GetClockService();


        Message CreateCommand(string from, IEnumerable<string> to, string topic, string subject);
        Message<T> CreateCommand<T>(string from, IEnumerable<string> to, string topic, string subject, T content);
        Message CreateEvent(string from, IEnumerable<string> to, string topic, string subject);
        Message<T> CreateEvent<T>(string from, IEnumerable<string> to, string topic, string subject, T content);
        Message CreateRequest(string from, string to, string topic, string subject);
        Message<T> CreateRequest<T>(string from, string to, string topic, string subject, T content);
        /// <summary>
        /// Takes no recipients, topic or subject; only the sender and the request header are
        /// supplied.
        /// </summary>
        Message CreateResponse(string from, MessageHeader request);
        Message<T> CreateResponse<T>(string from, MessageHeader request, T content);

        /// <summary>
        /// Lower-level builder taking an explicit MessageType and recipient list, unlike the
        /// type-specific Create methods above.
        /// </summary>
        MessageHeader CreateHeader(string from, IEnumerable<string> to, MessageType type, string topic, string subject);
    }
}
