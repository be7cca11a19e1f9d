/*
 * Builds bus messages and resolves bus services from dependency injection. Commands and events can
 * address many recipients, requests address exactly one, and all three get their header from
 * CreateHeader, which stamps the clock time and a fresh request id. Responses skip CreateHeader:
 * they copy the request's date, topic, subject and request id, and address the reply to the
 * request's sender. Transports are resolved from the root provider, while subject handlers come
 * from a caller-supplied scope with the incoming message attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using Platform.DependencyInjection;
using Platform.Services;

namespace Platform.MessageBus.Implementation
{
    [Singleton(new Type[] { typeof(IMessageBusFactory) })]
    public class MessageBusFactory : IMessageBusFactory
    {
        private readonly IServiceProvider ServiceProvider;
        private readonly IClockService ClockService;

        public MessageBusFactory(IServiceProvider provider, IClockService clockService)
        {
            ServiceProvider = provider;
            ClockService = clockService;
        }

        public T CreateTransport<T>()
            where T : IMessageBusTransport
        {
            // GetRequiredService throws InvalidOperationException when T is not registered.
            return ServiceProvider.GetRequiredService<T>();
        }

        public TService CreateSubjectHandler<TService>(IServiceScope scope, IncomingMessage message)
            where TService : IMessageBusSubjectHandler
        {
            // Resolving from the given scope ties the handler's scoped dependencies to that
            // scope's lifetime. Message is assigned only after construction, so the handler cannot
            // read it in its constructor.
            var service = scope.ServiceProvider.GetRequiredService<TService>();
            service.Message = message;
            return service;
        }

        public Message CreateCommand(string from, IEnumerable<string> to, string topic, string subject)
        {
            return new Message
            {
                Header = CreateHeader(from, to, MessageType.Command, topic, subject)
            };
        }

        public Message<T> CreateCommand<T>(string from, IEnumerable<string> to, string topic, string subject, T content)
        {
            return new Message<T>
            {
                Header = CreateHeader(from, to, MessageType.Command, topic, subject),
                Content = content
            };
        }

        public Message CreateEvent(string from, IEnumerable<string> to, string topic, string subject)
        {
            return new Message
            {
                Header = CreateHeader(from, to, MessageType.Event, topic, subject)
            };
        }

        public Message<T> CreateEvent<T>(string from, IEnumerable<string> to, string topic, string subject, T content)
        {
            return new Message<T>
            {
                Header = CreateHeader(from, to, MessageType.Event, topic, subject),
                Content = content
            };
        }

        // The single recipient is wrapped in an array. A null or empty `to` is dropped by
        // CreateHeader, which leaves To null.
        public Message CreateRequest(string from, string to, string topic, string subject)
        {
            return new Message
            {
                Header = CreateHeader(from, new string[] { to }, MessageType.Request, topic, subject)
            };
        }

        public Message<T> CreateRequest<T>(string from, string to, string topic, string subject, T content)
        {
            return new Message<T>
            {
                Header = CreateHeader(from, new string[] { to }, MessageType.Request, topic, subject),
                Content = content
            };
        }

        // The request's RequestId is reused so the requester can match this reply to its request,
        // and Date is copied from the request instead of read from the clock. To becomes null when
        // the request had no sender.
        public Message CreateResponse(string from, MessageHeader request)
        {
            return new Message
            {
                Header = new MessageHeader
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
            return new Message<T>
            {
                Header = new MessageHeader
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
            // Null or empty recipient names are removed, and when none remain To becomes null
            // rather than an empty array. For example, ["a", "", null] becomes ["a"], while ["",
            // null] becomes null.
            if(to != null)
            {
                to = to.Where(i => !string.IsNullOrEmpty(i));
                if(!to.Any())
                {
                    to = null;
                }
            }
            // Each call stamps ClockService.Now and a new GUID string, so two headers built from
            // the same arguments still get different request ids.
            return new MessageHeader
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
