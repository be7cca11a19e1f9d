using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    /// <summary>
    /// Factory base interface to build an instance of <see cref="IMessageBus"/>
    /// </summary>
    public interface IMessageBusFactory
    {
        /// <summary>
        /// Creates an instance of the given transport abstraction
        /// </summary>
        T CreateTransport<T>() where T : IMessageBusTransport;

        /// <summary>
        /// Creates an instance of a command message
        /// </summary>
        /// <param name="from">The fully-qualifed host name of the sender</param>
        /// <param name="to">The optional fully-qualifed host name of the receiver</param>
        /// <param name="topic">The name of the topic this is sent to</param>
        /// <param name="subject">The name of the subject this is sent to</param>
        Message CreateCommand(string from, IEnumerable<string>? to, string topic, string subject);

        /// <summary>
        /// Creates an instance of a command message
        /// </summary>
        /// <typeparam name="T">The type of the content to send</typeparam>
        /// <param name="from">The fully-qualifed host name of the sender</param>
        /// <param name="to">The optional fully-qualifed host name of the receiver</param>
        /// <param name="topic">The name of the topic this is sent to</param>
        /// <param name="subject">The name of the subject this is sent to</param>
        /// <param name="content">Optional content that is sent to the receiver</param>
        Message<T?> CreateCommand<T>(string from, IEnumerable<string>? to, string topic, string subject, T? content);

        /// <summary>
        /// Creates an instance of an event message
        /// </summary>
        Message CreateEvent(string from, IEnumerable<string>? to, string topic, string subject);

        /// <summary>
        /// Creates an instance of an event message
        /// </summary>
        /// <param name="from">The fully-qualifed host name of the sender</param>
        /// <param name="to">The optional fully-qualifed host name of the receiver</param>
        /// <param name="topic">The name of the topic this is sent to</param>
        /// <param name="subject">The name of the subject this is sent to</param>
        /// <param name="content">Optional content that is sent to the receiver</param>
        Message<T?> CreateEvent<T>(string from, IEnumerable<string>? to, string topic, string subject, T? content);

        /// <summary>
        /// Creates an instance of a request message
        /// </summary>
        /// <typeparam name="T">The type of the content to send</typeparam>
        /// <param name="from">The fully-qualifed host name of the sender</param>
        /// <param name="to">The optional fully-qualifed host name of the receiver</param>
        /// <param name="topic">The name of the topic this is sent to</param>
        /// <param name="subject">The name of the subject this is sent to</param>
        /// <param name="content">Optional content that is sent to the receiver</param>
        Message<T?> CreateRequest<T>(string from, string to, string topic, string subject, T? content);

        /// <summary>
        /// Creates an instance of a request message
        /// </summary>
        /// <param name="from">The fully-qualifed host name of the sender</param>
        /// <param name="to">The optional fully-qualifed host name of the receiver</param>
        /// <param name="topic">The name of the topic this is sent to</param>
        /// <param name="subject">The name of the subject this is sent to</param>
        Message CreateRequest(string from, string to, string topic, string subject);

        /// <summary>
        /// Creates an instance of a response message
        /// </summary>
        Message CreateResponse(string from, MessageHeader request);

        /// <summary>
        /// Creates an instance of a response message
        /// </summary>
        /// <param name="from">The fully-qualifed host name of the sender</param>
        /// <param name="request">The request header</param>
        /// <param name="content">Optional content that is sent to the receiver</param>
        Message<T?> CreateResponse<T>(string from, MessageHeader request, T? content);

        /// <summary>
        /// Shared header builder behind the Create methods; a null to leaves the receiver unset.
        /// </summary>
        MessageHeader CreateHeader(string from, IEnumerable<string>? to, MessageType type, string topic, string subject);

        /// <summary>
        /// Creates an instance of the given service type and registers it in the DI with the given handler data
        /// </summary>
        TService CreateSubjectHandler<TService>(IServiceScope scope, IncomingMessage message) where TService : IMessageBusSubjectHandler;
    }
}
