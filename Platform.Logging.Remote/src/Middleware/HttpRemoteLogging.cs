/*
 * Accepts batches of log messages posted as JSON to a configured path and writes them to the
 * "Remote" log file. Requests are checked in turn for method, path, authentication and content
 * type. Requests that don't match go to the next middleware, but an unauthenticated request ends
 * with 401 when authentication is required. The log file is rebuilt on every configuration reload.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Platform.Logging.FileLogger;
using Platform.Logging.Remote.Options;

namespace Platform.Logging.Remote.Middleware
{
    internal class HttpRemoteLogging
    {
        #region Fields

        private LogFile LogFile = null!;

        #endregion

        #region Dependencies

        private readonly RequestDelegate NextAsync;
        private readonly IConfiguration Configuration;
        private readonly IOptions<RemoteLoggerOptions> Options;

        #endregion

        /// <summary>
        /// Initializes new instance
        /// </summary>
        public HttpRemoteLogging(RequestDelegate nextAsync, IOptions<RemoteLoggerOptions> options, IConfiguration configuration)
        {
            NextAsync = nextAsync;
            Options = options;
            Configuration = configuration;
            // Builds the log file once up front, because the change registration below fires only
            // on later reloads.
            OnConfigurationChanged();
            // ChangeToken.OnChange re-subscribes after each reload, so every reload swaps in a new
            // LogFile.
            ChangeToken.OnChange(
                () => configuration.GetReloadToken(),
                () => OnConfigurationChanged());
        }

        /// <summary>
        /// Initializes the log file
        /// </summary>
        protected virtual void OnConfigurationChanged()
        {
            LogFile = new LogFile(Configuration, "Remote", null);
        }

        /// <summary>
        /// Invokes middleware logic
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            // Determines the path
            if (context.Request.Method != "POST" || Options.Value == null)
            {
                await NextAsync(context);
                return;
            }
            // Both sides are trimmed of slashes, so the default "/api/logging" and a request path
            // of "/api/logging/" both compare as "api/logging".
            var path = Options.Value.Url.Trim('/');
            if (!context.Request.Path.ToString().Trim('/').IsLike(path))
            {
                await NextAsync(context);
                return;
            }

            // Determines whether user is authenticated
            if (Options.Value.RequireAuthentication && context.User?.Identity?.IsAuthenticated != true)
            {
                // Ends the pipeline without writing a body, and the next middleware is not called.
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            // Checks content type
            if (context.Request.ContentType?.StartsWith("application/json") != true)
            {
                // Other content types fall through to the next middleware rather than being
                // rejected.
                await NextAsync(context);
                return;
            }

            // Deserializes the request
            var messages = await JsonSerializer.DeserializeAsync<PlatformBatchLoggerMessage[]>(
                context.Request.Body,
                new JsonSerializerOptions(),
                context.RequestAborted)!;
            foreach (var message in messages!)
            {
                // Overwrites any client-supplied source with the caller's IP address, or with null
                // when the address is unknown.
                message.Source = context.Connection.RemoteIpAddress?.ToString();
            }

            // Appends messages
            await LogFile.WriteMessagesAsync(messages, context.RequestAborted);

            // Sets status code
            context.Response.StatusCode = StatusCodes.Status200OK;
        }
    }
}
