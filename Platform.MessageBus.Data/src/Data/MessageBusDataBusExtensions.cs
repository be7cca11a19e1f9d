using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Data
{
    /// <summary>
    /// The bus calls the data client and server make, on the host bus (IMessageBus): targets given
    /// as transport names (host:instance, any service), topics added to the local registration,
    /// and a request answered with the handler's result or its error.
    /// </summary>
    public static class MessageBusDataBusExtensions
    {
        /// <summary>
        /// The receiver pattern for the given transport names: a request goes to the first one.
        /// </summary>
        private static string? ToPattern(MessageBusTransportName[]? to) => to?.FirstOrDefault() is { } name ? ":" + name : null;

        public static Task<R> GetResponseAsync<T, R>(this IMessageBus messageBus, MessageBusTransportName[]? to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken)
            => messageBus.GetResponseAsync<T, R>(ToPattern(to), topic, subject, content, timeout, cancellationToken);

        public static Task GetResponseAsync<T>(this IMessageBus messageBus, MessageBusTransportName[]? to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken)
            => messageBus.GetResponseAsync<T>(ToPattern(to), topic, subject, content, timeout, cancellationToken);

        public static Task SendNotificationAsync<T>(this IMessageBus messageBus, string topic, string subject, T content, CancellationToken cancellationToken)
            => messageBus.SendNotificationAsync<T>(null, topic, subject, content, cancellationToken);

        /// <summary>
        /// Adds the topic to the ones this host calls (master topics), keeping the others.
        /// </summary>
        public static void AddSupportedOutgoingTopic(this IMessageBus messageBus, string topic, string version) => AddTopic(messageBus, topic, version, false);

        /// <summary>
        /// Adds the topic to the ones this host serves (slave topics), keeping the others.
        /// </summary>
        public static void AddSupportedIncomingTopic(this IMessageBus messageBus, string topic, string version) => AddTopic(messageBus, topic, version, true);

        private static void AddTopic(IMessageBus messageBus, string topic, string version, bool slave)
        {
            lock (messageBus)
            {
                var local = messageBus.GetRegistrations().FirstOrDefault(r => r.Transport == null)?.Registrations?.FirstOrDefault();
                var slaveTopics = local?.SlaveTopics ?? [];
                var masterTopics = local?.MasterTopics ?? [];
                var info = new TopicInfo { Name = topic, Version = version };
                if (slave)
                {
                    if (slaveTopics.Any(t => t.Name == topic)) return;
                    slaveTopics = [.. slaveTopics, info];
                }
                else
                {
                    if (masterTopics.Any(t => t.Name == topic)) return;
                    masterTopics = [.. masterTopics, info];
                }
                messageBus.SetLocalTopics(slaveTopics, masterTopics);
            }
        }

        public static T? GetContent<T>(this IMessageBus messageBus, IncomingMessage message) => message.GetContent<T>();

        /// <summary>
        /// Runs the handler and answers the request with its result, or with its error.
        /// </summary>
        public static async Task ProcessIncomingRequestAsync<R>(this IMessageBus messageBus, IncomingMessage message, CancellationToken cancellationToken, Func<CancellationToken, Task<R>> handler)
        {
            R result;
            try
            {
                result = await handler(cancellationToken);
            }
            catch (Exception e)
            {
                await messageBus.SendErrorResponseAsync(message, null, e, cancellationToken);
                return;
            }
            await messageBus.SendResponseAsync(message, result, cancellationToken);
        }

        public static async Task ProcessIncomingRequestAsync(this IMessageBus messageBus, IncomingMessage message, CancellationToken cancellationToken, Func<CancellationToken, Task> handler)
        {
            try
            {
                await handler(cancellationToken);
            }
            catch (Exception e)
            {
                await messageBus.SendErrorResponseAsync(message, null, e, cancellationToken);
                return;
            }
            await messageBus.SendResponseAsync(message, cancellationToken);
        }

        /// <summary>
        /// Routes requests of the topic with the given subjects to the handler.
        /// </summary>
        public static void AddRequestHandlers(this IMessageBus messageBus, string topic, IEnumerable<string> subjects, Action<IncomingMessage> handler)
        {
            foreach (var subject in subjects)
            {
                ((IMessageBusInternal)messageBus).AddSubjectHandler(MessageType.Request, topic, subject, (scope, message, cancellationToken) =>
                {
                    handler(message);
                    return Task.CompletedTask;
                });
            }
        }
    }

    /// <summary>
    /// The events of one topic and subject sent to this host, as an observable of their content.
    /// </summary>
    public class MessageBusClientSubject<T> : IObservable<T>
    {
        private readonly System.Reactive.Subjects.Subject<T> Subject = new();

        public MessageBusClientSubject(IMessageBus messageBus, string topic, string subject)
        {
            ((IMessageBusInternal)messageBus).AddSubjectHandler(MessageType.Event, topic, subject, (scope, message, cancellationToken) =>
            {
                Subject.OnNext(message.GetContent<T>()!);
                return Task.CompletedTask;
            });
        }

        public IDisposable Subscribe(IObserver<T> observer) => Subject.Subscribe(observer);
    }
}
