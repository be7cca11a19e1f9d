/*
 * Adds the HttpRemoteLogging middleware to the request pipeline, with options read from the
 * "Logging:Remote" configuration section or built from the arguments. Each overload wraps its
 * options with Options.Create and passes them, plus the configuration where there is one, to
 * UseMiddleware as extra constructor arguments. The builder is returned so calls can be chained.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.Logging.Remote.Middleware;
using Platform.Logging.Remote.Options;

namespace Platform.Logging.Remote
{
    /// <summary>
    /// Provides access to the builder extensions
    /// </summary>
    public static class IApplicationBuilderExtensions
    {
        /// <summary>
        /// Initializes remote logging
        /// </summary>
        public static IApplicationBuilder UseRemoteLogging(this IApplicationBuilder webApplication, IConfiguration configuration)
        {
            var options = Microsoft.Extensions.Options.Options.Create(configuration.GetSection("Logging:Remote").Get<RemoteLoggerOptions>());
            webApplication.UseMiddleware<HttpRemoteLogging>(options, configuration);
            return webApplication;
        }

        /// <summary>
        /// Initializes remote logging
        /// </summary>
        public static IApplicationBuilder UseRemoteLogging(this IApplicationBuilder webApplication, string path, bool requireAuthentication = true)
        {
            var options = Microsoft.Extensions.Options.Options.Create(new RemoteLoggerOptions()
            {
                Url = path,
                RequireAuthentication = requireAuthentication,
            });
            // No configuration is passed here, so the middleware gets only the path and the
            // authentication flag.
            webApplication.UseMiddleware<HttpRemoteLogging>(options);
            return webApplication;
        }

        /// <summary>
        /// Initializes remote logging
        /// </summary>
        public static IApplicationBuilder UseRemoteLogging(this IApplicationBuilder webApplication)
        {
            // The configuration comes from the application's service provider; the ! asserts that
            // one is registered.
            var configuration = webApplication.ApplicationServices.GetService<IConfiguration>()!;
            // If the section is missing, the ?? new() supplies default options instead of null.
            var options = Microsoft.Extensions.Options.Options.Create(configuration.GetSection("Logging:Remote").Get<RemoteLoggerOptions>() ?? new());
            webApplication.UseMiddleware<HttpRemoteLogging>(options, configuration);
            return webApplication;
        }
    }
}
