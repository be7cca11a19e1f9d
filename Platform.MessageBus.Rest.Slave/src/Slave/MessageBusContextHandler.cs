/*
 * Routes request messages for database context operations to scoped handler classes and sends each
 * handler's result back as the response. The constructor registers three subjects for the whole
 * context: ContextName plus ".Get", ".SaveChanges" and ".Changed". AddEntitySet registers six more
 * per entity set, under a prefix made of the context name and the entity name. Every registered
 * lambda takes the same path: create the handler from the request's scope, read the content as the
 * handler's input type, await ExecuteAsync, then reply on the bus.
 */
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

        /// <summary>
        /// ContextName is read while the base constructor is still running, so an override must
        /// return its value without depending on fields that the derived constructor sets.
        /// </summary>
        public MessageBusContextHandler(IMessageBus messageBus) : base(messageBus)
        {
            // For a context named "Shop", this subject is "Shop.Get".
            AddSubjectHandler(MessageType.Request, ContextName + ".Get", async (scope, request, cancellationToken) =>
            {
                // Each request gets a new handler created from its own scope, matching the Scoped
                // attribute on the handler classes.
                var handler = CreateSubjectHandler<MessageBusRestDbContext_Get<TContext>>(scope, request);
                var content = request.GetContent<MessageBusRestQuerySelection>();
                var result = await handler.ExecuteAsync(content, cancellationToken);

                // The reply is sent only after ExecuteAsync completes, so if the handler throws,
                // this lambda sends no response.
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

        /// <summary>
        /// Serves one entity set of the context: the subjects {Context}.{Entity}.Get, GetOne,
        /// SaveChanges, GetOrCreate, UpdateOrCreate and DeleteIfExists.
        /// </summary>
        protected void AddEntitySet<TEntity>(string? entityName = null) where TEntity : class
        {
            // With ContextName "Shop", TEntity Order and no entityName, the prefix is
            // "Shop.Order." and the first subject is "Shop.Order.Get". Passing entityName replaces
            // only the type name.
            var prefix = ContextName + "." + (entityName ?? typeof(TEntity).Name) + ".";
            AddSubjectHandler(MessageType.Request, prefix + "Get", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContextSet_Get<TContext, TEntity>>(scope, request);
                // The null-forgiving operator only silences nullability warnings; the content is
                // passed through unchanged.
                var result = await handler.ExecuteAsync(request.GetContent<MessageBusEntityQuerySelection>()!, cancellationToken);
                await MessageBus.SendResponseAsync(request, result, cancellationToken);
            });
            AddSubjectHandler(MessageType.Request, prefix + "GetOne", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContextSet_GetOne<TContext, TEntity>>(scope, request);
                // GetOne's content is an entity instance whose key values select the row to
                // return.
                var result = await handler.ExecuteAsync(request.GetContent<TEntity>()!, cancellationToken);
                await MessageBus.SendResponseAsync(request, result, cancellationToken);
            });
            AddSubjectHandler(MessageType.Request, prefix + "SaveChanges", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContextSet_SaveChanges<TContext, TEntity>>(scope, request);
                var result = await handler.ExecuteAsync(request.GetContent<MessageBusEntityUpdateCollection<TEntity>>()!, cancellationToken);
                await MessageBus.SendResponseAsync(request, result, cancellationToken);
            });
            AddSubjectHandler(MessageType.Request, prefix + "GetOrCreate", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContextSet_GetOrCreate<TContext, TEntity>>(scope, request);
                var result = await handler.ExecuteAsync(request.GetContent<MessageBusEntityGetOrCreate<TEntity>>()!, cancellationToken);
                await MessageBus.SendResponseAsync(request, result, cancellationToken);
            });
            AddSubjectHandler(MessageType.Request, prefix + "UpdateOrCreate", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContextSet_UpdateOrCreate<TContext, TEntity>>(scope, request);
                var result = await handler.ExecuteAsync(request.GetContent<MessageBusEntityUpdateOrCreate<TEntity>>()!, cancellationToken);
                await MessageBus.SendResponseAsync(request, result, cancellationToken);
            });
            AddSubjectHandler(MessageType.Request, prefix + "DeleteIfExists", async (scope, request, cancellationToken) =>
            {
                var handler = CreateSubjectHandler<MessageBusRestDbContextSet_DeleteIfExists<TContext, TEntity>>(scope, request);
                await handler.ExecuteAsync(request.GetContent<MessageBusEntityDeleteIfExists<TEntity>>()!, cancellationToken);
                // This overload sends a reply with no content, because the delete handler returns
                // nothing.
                await MessageBus.SendResponseAsync(request, cancellationToken);
            });
        }
    }
}
