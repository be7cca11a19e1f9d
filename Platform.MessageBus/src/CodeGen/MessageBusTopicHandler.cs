/*
 * Base for the handler side of a topic: derived classes supply TopicName and register per-subject
 * delegates, which the bus receives keyed by message type, that topic name and the subject.
 * CreateSubjectHandler builds handler services through the bus factory inside a DI scope that the
 * caller provides.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.CodeGen
{
    public abstract class MessageBusTopicHandler
    {
        public MessageBusTopicHandler(IMessageBus messageBus)
        {
            MessageBus = messageBus;
        }

        public IMessageBus MessageBus { get; }

        public abstract string TopicName { get; }

        protected void AddSubjectHandler(MessageType type, string subject, SubjectHandlerDelegate handler)
        {
            ((IMessageBusInternal)MessageBus).AddSubjectHandler(type, TopicName, subject, handler);
        }

        protected TService CreateSubjectHandler<TService>(IServiceScope scope, IncomingMessage request)
            where TService : IMessageBusSubjectHandler
        {
            return ((IMessageBusInternal)MessageBus).Factory.CreateSubjectHandler<TService>(scope, request);
        }
    }
}
