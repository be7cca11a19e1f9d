/*
 * Creates transports and subject handlers from the dependency injection container and builds
 * outgoing messages of each kind. Every command, event and request header goes through
 * CreateHeader, which stamps the clock's current time and a fresh GUID request id and cleans the
 * recipient list. A response instead copies the date, topic, subject and request id from the
 * request header and is addressed back to the sender, so the reply carries the request's id.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Services;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform.MessageBus
{
    [Singleton(typeof(IMessageBusFactory))]
    public class MessageBusFactory : IMessageBusFactory
    {
        private readonly IServiceProvider ServiceProvider;
        private readonly IClockService ClockService;
        public MessageBusFactory(IServiceProvider provider, IClockService clockService)
        {
            ServiceProvider = provider;
            ClockService = clockService;
        }

        public T CreateTransport<T>() where T : IMessageBusTransport
        {
            // Transports come from the root provider, so their lifetime is whatever the container
            // registers for T. A missing registration throws.
            T transport = ServiceProvider.GetRequiredService<T>();
            return transport;
        }

        public TService CreateSubjectHandler<TService>(IServiceScope scope, IncomingMessage message) where TService : IMessageBusSubjectHandler
        {
            // The handler is resolved from the caller's scope, so its scoped dependencies live as
            // long as that scope. It receives the incoming message before it is returned.
            TService service = scope.ServiceProvider.GetRequiredService<TService>();
            service.Message = message;
            return service;
        }

        public Message CreateCommand(string from, IEnumerable<string> to, string topic, string? subject)
        {
            return new Message()
            {
                Header = CreateHeader(from, to, MessageType.Command, topic, subject)
            };
        }

        public Message<T> CreateCommand<T>(string from, IEnumerable<string> to, string topic, string? subject, T content)
        {
            return new Message<T>()
            {
                Header = CreateHeader(from, to, MessageType.Command, topic, subject),
                Content = content
            };
        }

        public Message CreateEvent(string from, IEnumerable<string> to, string topic, string? subject)
        {
            return new Message()
            {
                Header = CreateHeader(from, to, MessageType.Event, topic, subject)
            };
        }

        public Message<T> CreateEvent<T>(string from, IEnumerable<string> to, string topic, string? subject, T content)
        {
            return new Message<T>()
            {
                Header = CreateHeader(from, to, MessageType.Event, topic, subject),
                Content = content
            };
        }

        public Message CreateRequest(string from, string to, string topic, string? subject)
        {
            // A request has a single recipient. A null or empty value for to still ends as a null
            // To after passing through CreateHeader.
            return new Message()
            {
                Header = CreateHeader(from, new string[] { to }, MessageType.Request, topic, subject)
            };
        }

        public Message<T> CreateRequest<T>(string from, string to, string topic, string? subject, T content)
        {
            return new Message<T>()
            {
                Header = CreateHeader(from, new string[] { to }, MessageType.Request, topic, subject),
                Content = content
            };
        }

        /// <summary>
        /// The response keeps the request's Date rather than the current time. If the request has
        /// no From, the response has no recipients.
        /// </summary>
        public Message CreateResponse(string from, MessageHeader request)
        {
            return new Message()
            {
                Header = new MessageHeader()
                {
                    Date = request.Date,
                    From = from,
                    To = request.From == null ? null : new string[] { request.From },
                    Type = MessageType.Response,
                    Topic = request.Topic,
                    Subject = request.Subject,
                    RequestId = request.RequestId
                }
            };
        }

        public Message<T> CreateResponse<T>(string from, MessageHeader request, T content)
        {
            return new Message<T>()
            {
                Header = new MessageHeader()
                {
                    Date = request.Date,
                    From = from,
                    To = request.From == null ? null : new string[] { request.From },
                    Type = MessageType.Response,
                    Topic = request.Topic,
                    Subject = request.Subject,
                    RequestId = request.RequestId
                },
                Content = content
            };
        }

        public MessageHeader CreateHeader(string from, IEnumerable<string> to, MessageType type, string topic, string subject)
        {
            // Null and empty recipient names are dropped. For example, {"", "billing", null}
            // becomes ["billing"] and {""} becomes null, so To is either null or a non-empty
            // array.
            if (to != null)
            {
                to = to.Where(i => !string.IsNullOrEmpty(i));
                if (!to.Any())
                {
                    to = null;
                }
            }
            // Each call makes a new RequestId, so two headers built from the same arguments never
            // share one.
            return new MessageHeader()
            {
                Date = ClockService.Now,
                From = from,
                To = to?.ToArray(),
                Type = type,
                Topic = topic,
                Subject = subject,
                RequestId = Guid.NewGuid().ToString()
            };
        }
    }
}
