/*
 * Registers the WebSocket listener as a service and inserts the middleware that offers requests to
 * listeners into the ASP.NET Core pipeline.
 */
namespace Platform.MessageBus.Asp
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.DependencyInjection;

    public static class IApplicationBuilderExtensions
    {
        public static IServiceCollection AddWebSocketsMessageBusServer(this IServiceCollection builder)
        {
            // Transient, so each resolution yields a separate listener instance.
            builder.AddTransient<IMessageBusListener, MessageBusWsMiddleWareListener>();
            return builder;
        }

        public static IApplicationBuilder UseWebSocketsMessageBusServer(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<MessageBusWsMiddleWare>();
        }
    }
}
