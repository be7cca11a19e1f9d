using Platform.Signals;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;


namespace Platform.MessageBus.Rest.Slave
{
    public abstract class MessageBusContextHandler<TContext> : MessageBusTopicHandler
        where TContext : DbContext
    {
        public abstract string ContextName { get; }

        public MessageBusContextHandler(IMessageBus messageBus) : base(messageBus)
        {
            AddSubjectHandler(MessageType.Request, ContextName + ".Get", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContext_Get<TContext>>(scope, request);
                var content = request.GetContent<MessageBusRestQuerySelection>();
                var result = await handler.ExecuteAsync(content, cancellationToken);

                await MessageBus.SendResponseAsync(request, result, cancellationToken);
            });
            AddSubjectHandler(MessageType.Request, ContextName + ".SaveChanges", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContext_SaveChanges<TContext>>(scope, request);
                var content = request.GetContent<MessageBusRestChangeCollection>();
                var result = await handler.ExecuteAsync(content, cancellationToken);

                await MessageBus.SendResponseAsync(request, result, cancellationToken);
            });
            AddSubjectHandler(MessageType.Request, ContextName + ".Changed", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContext_Changed<TContext>>(scope, request);
                var content = request.GetContent<MessageBusRestSubscriptionRequest>();
                var result = await handler.ExecuteAsync(content, cancellationToken);

                await MessageBus.SendResponseAsync(request, result, cancellationToken);
            });
        }
    }
}
