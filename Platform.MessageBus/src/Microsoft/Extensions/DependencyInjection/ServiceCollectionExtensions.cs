/*
 * Registers the message bus services with a dependency injection container: options bound from
 * configuration, a transient converter, a singleton factory and host, and transient TCP and
 * WebSocket transports, connectors and listeners. The host and each filter are registered once as
 * concrete singletons, and their interfaces are registered as factory lambdas that resolve that
 * same concrete instance. Resolving IModuleTask, IMessageBus or IMessageBusFilter therefore
 * returns the shared singleton rather than a second object.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Implementation;
using Platform.MessageBus.Implementation.Tcp;
using Platform.MessageBus.Implementation.Ws;
using Platform.MessageBus.MiddleWare;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {

        public static IServiceCollection AddMessageBus(this IServiceCollection serviceCollection, IConfiguration configuration)
        {
            serviceCollection.Configure<MessageBusOptions>(configuration);

            serviceCollection.AddTransient<IMessageBusConverter, MessageBusConverter>();

            serviceCollection.AddSingleton<IMessageBusFactory, MessageBusFactory>();

            serviceCollection.AddSingleton<MessageBusHost>();

            // Both forwarding registrations resolve MessageBusHost from the provider, so the
            // module task and the bus interface refer to one shared host instance.
            serviceCollection.AddSingleton(p => p.GetService<MessageBusHost>() as Platform.Modules.Abstract.IModuleTask);
            serviceCollection.AddSingleton(p => p.GetService<MessageBusHost>() as IMessageBus);

            serviceCollection.AddTransient<MessageBusTcpTransport>();
            serviceCollection.AddTransient<MessageBusWsTransport>();

            // Each of the connector and listener interfaces gets two implementations: resolving
            // IEnumerable yields both, while resolving a single instance returns the one
            // registered last, the WebSocket one.
            serviceCollection.AddTransient<IMessageBusConnector, MessageBusTcpConnector>();
            serviceCollection.AddTransient<IMessageBusConnector, MessageBusWsConnector>();
            serviceCollection.AddTransient<IMessageBusListener, MessageBusTcpListener>();
            serviceCollection.AddTransient<IMessageBusListener, MessageBusWsListener>();

            return serviceCollection;
        }

        /// <summary>
        /// Every call for another filter type adds further IModuleTask and IMessageBusFilter
        /// registrations, and each of these points at that filter's own singleton; all of them
        /// appear when the interfaces are enumerated.
        /// </summary>
        public static IServiceCollection AddMessageBusFilter<TFilter>(this IServiceCollection serviceCollection) where TFilter : MessageBusFilter
        {
            serviceCollection.AddSingleton<TFilter>();
            serviceCollection.AddSingleton(p => p.GetService<TFilter>() as Platform.Modules.Abstract.IModuleTask);
            serviceCollection.AddSingleton(p => p.GetService<TFilter>() as IMessageBusFilter);

            return serviceCollection;
        }

        public static IServiceCollection AddMessageBusRegistrationFilter(this IServiceCollection serviceCollection)
        {
            return serviceCollection.AddMessageBusFilter<RegistrationFilter>();
        }
        public static IServiceCollection AddMessageBusRoutingFilter(this IServiceCollection serviceCollection)
        {
            return serviceCollection.AddMessageBusFilter<RoutingFilter>();
        }
    }
}
