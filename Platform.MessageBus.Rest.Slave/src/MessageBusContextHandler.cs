/*
 * Registers three query subjects named after the context, "Get", "SaveChanges" and "Changed", each
 * prefixed with ContextName. Every subject follows the same path: resolve a scoped handler for the
 * request, read the typed request content, run the handler and send its result back as the
 * response to that request.
 */
using Platform.MessageBus.CodeGen;
using Microsoft.EntityFrameworkCore;
using System;
namespace Platform.MessageBus.Rest;
public abstract class MessageBusContextHandler<TContext> : MessageBusTopicHandler where TContext : DbContext
{
    public abstract string ContextName { get; }
    /// <summary>
    /// ContextName is read during this constructor, so an override must produce its value without
    /// depending on state set later by a derived constructor.
    /// </summary>
    public MessageBusContextHandler(IMessageBus messageBus ): base(messageBus)
    {
        AddSubjectHandler(MessageType.Query, $"{ContextName}.Get", async (scope, request, cancellationToken) =>
        {
            var handler = CreateSubjectHandler<MessageBusRestDbContext_Get<TContext>>(scope, request);
            var content = request.GetContent<MessageBusRestQuerySelection>();
            var result = await handler.ExecuteAsync(content, cancellationToken);
            await MessageBus.SendResponseAsync(request, result, cancellationToken);
        });
        AddSubjectHandler(MessageType.Query, $"{ContextName}.SaveChanges", async (scope, request, cancellationToken) =>
        {
            var handler = CreateSubjectHandler<MessageBusRestDbContext_SaveChanges<TContext>>(scope, request);
            var content = request.GetContent<MessageBusRestChangeCollection>();
            var result = await handler.ExecuteAsync(content, cancellationToken);
            await MessageBus.SendResponseAsync(request, result, cancellationToken);
        });
        AddSubjectHandler(MessageType.Query, $"{ContextName}.Changed", async (scope, request, cancellationToken) =>
        {
            var handler = CreateSubjectHandler<MessageBusRestDbContext_Changed<TContext>>(scope, request);
            var content = request.GetContent<MessageBusRestSubscriptionRequest>();
            var result = await handler.ExecuteAsync(content, cancellationToken);
            await MessageBus.SendResponseAsync(request, result, cancellationToken);
        });
    }
}
