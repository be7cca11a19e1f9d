/*
 * Registers every concrete class marked with HttpClientRegistrationAttribute as a typed HTTP
 * client by invoking a generic AddHttpClient overload found by reflection. The client is keyed by
 * the attribute's ServiceAlias when that is set, and by the class otherwise. ServiceAliasAttribute
 * service types are added as transient forwards to that key, and a handler factory type can
 * replace the client's primary message handler.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;

namespace Platform.DependencyInjection;

public static class HttpClientRegistration
{
    public static IServiceCollection AddHttpClientsInAssembly(this IServiceCollection collection, Type type)
    {
        return AddHttpClientsInAssembly(collection, type.Assembly);
    }

    /// <summary>
    /// The context is not used; this form only forwards the assembly.
    /// </summary>
    public static IServiceCollection AddHttpClientsInAssembly(IServiceCollection collection, IConfigureServicesContext context, Assembly assembly)
    {
        return AddHttpClientsInAssembly(collection, assembly);
    }

    public static IServiceCollection AddHttpClientsInAssembly(this IServiceCollection collection, Assembly? assembly = null)
    {
        assembly = assembly ?? Assembly.GetCallingAssembly();

        // Attributes are read with inheritance, so subclasses of a marked class are registered as
        // well.
        foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && t.GetCustomAttribute<HttpClientRegistrationAttribute>(true) is not null))
        {
            var attribute = type.GetCustomAttribute<HttpClientRegistrationAttribute>(true);

            MethodInfo? method;
            IHttpClientBuilder? builder;

            if (attribute!.ServiceAlias != null)
            {
                // Picks the AddHttpClient<TClient, TImplementation>(IServiceCollection) overload
                // by arity, with the alias as TClient; this depends on that being the first
                // public static method with two type arguments and one parameter.
                MethodInfo? addHttpClientGeneric = typeof(Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions)
                    .GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .FirstOrDefault(m => m.GetGenericArguments().Length == 2 && m.GetParameters().Length == 1);

                foreach (var serviceAttribute in type.GetCustomAttributes<ServiceAliasAttribute>(true))
                {
                    // Each alias service type resolves, per request, whatever the ServiceAlias
                    // type resolves to, which is the typed client.
                    collection.AddTransient(
                        serviceAttribute.ServiceType,
                        p => p.GetRequiredService(attribute.ServiceAlias));
                }

                method = addHttpClientGeneric?.MakeGenericMethod(attribute.ServiceAlias, type);
            }
            else
            {
                // Picks AddHttpClient<TClient>(IServiceCollection) by arity, like the alias
                // branch.
                MethodInfo? addHttpClientGeneric = typeof(Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions)
                    .GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .FirstOrDefault(m => m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 1);

                foreach (var serviceAttribute in type.GetCustomAttributes<ServiceAliasAttribute>(true))
                {
                    collection.AddTransient(
                        serviceAttribute.ServiceType,
                        p => p.GetRequiredService(type));
                }

                method = addHttpClientGeneric?.MakeGenericMethod(type);
            }

            // With no matching overload, builder stays null and the class is neither registered
            // nor given a handler, though its alias forwards were already added.
            builder = method?.Invoke(null, new IServiceCollection[] { collection }) as IHttpClientBuilder;

            var handler = type.GetCustomAttribute<HttpClientMessageHandlerAttribute>(true);

            if (builder != null)
            {
                // The registration attribute's factory takes precedence; with neither factory set,
                // the default primary handler is kept.
                var factory = attribute.MessageHandlerFactory ?? handler?.HttpMessageHandlerFactory;
                if (factory != null)
                {
                    // The factory type is resolved when the handler is built, so it must be
                    // registered and must implement IHttpMessageHandlerFactory.
                    builder.ConfigurePrimaryHttpMessageHandler(
                            s => ((IHttpMessageHandlerFactory)s.GetRequiredService(factory))
                            .CreateHandler());
                }
            }
        }

        return collection;
    }
}
