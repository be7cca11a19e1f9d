/*
 * Registers the SSE proxy background task as a singleton IBackgroundTask. The three overloads
 * differ only in where the proxy options come from: the "Events" section of the container's
 * IConfiguration, a configuration passed in by the caller, or a ready-made options instance. In
 * the first two, the options are bound inside the factory, so binding happens when the task is
 * first resolved, not at registration. ActivatorUtilities passes the options explicitly and
 * resolves the task's other constructor parameters from the container.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Hosting;
using Platform.ServerSentEvents.Proxy.Options;
using Platform.ServerSentEvents.Proxy.Tasks;

namespace Platform.ServerSentEvents.Proxy
{
    public static class IServiceCollectionExtensions
    {
        public static IServiceCollection AddServerSentEventsProxy(this IServiceCollection services)
        {
            services.AddSingleton<IBackgroundTask, ServerSentEventProxyBackgroundTask>((s) =>
            {
                // The configuration is read from the provider at resolve time, so whatever
                // IConfiguration the host has registered by then is used.
                var configurationSection = s.GetRequiredService<IConfiguration>().GetSection("Events");

                var options = configurationSection.Get<ServerSentEventProxyOptions>();

                // Get returns null when the section is absent or empty, so a missing section
                // yields the default options rather than a null argument.
                options ??= new ServerSentEventProxyOptions();

                return ActivatorUtilities.CreateInstance<ServerSentEventProxyBackgroundTask>(s, options);
            });
            return services;
        }

        public static IServiceCollection AddServerSentEventsProxy(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IBackgroundTask, ServerSentEventProxyBackgroundTask>((s) =>
            {
                // Binds the given configuration at its root, not a child section, so callers pass
                // the section themselves.
                var options = configuration.Get<ServerSentEventProxyOptions>();

                options ??= new ServerSentEventProxyOptions();

                return ActivatorUtilities.CreateInstance<ServerSentEventProxyBackgroundTask>(s, options);
            });
            return services;
        }

        public static IServiceCollection AddServerSentEventsProxy(this IServiceCollection services, ServerSentEventProxyOptions options)
        {
            services.AddSingleton<IBackgroundTask, ServerSentEventProxyBackgroundTask>((s) =>
            {
                // The caller's instance itself reaches the task; it is not rebound from
                // configuration.
                return ActivatorUtilities.CreateInstance<ServerSentEventProxyBackgroundTask>(s, options);
            });
            return services;
        }
    }
}
