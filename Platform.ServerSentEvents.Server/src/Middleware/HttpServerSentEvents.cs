/*
 * ASP.NET Core middleware that serves server-sent events under the configured listen path and
 * passes other requests to the next delegate. After the optional Accept check and authentication
 * check, a connection id is taken from the path. GET parses subscriptions from the query string,
 * starts the event stream and hands the connection to the dispatcher. POST reads a JSON
 * subscription array and replaces that id's subscriptions through the dispatcher. Failures become
 * 400 or the status of a BadHttpRequestException.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

using Platform.Logging;
using Platform.Services;
using Platform.Uri;
using Platform.ServerSentEvents.Models;
using Platform.ServerSentEvents.Options;

namespace Platform.ServerSentEvents.Middleware;

internal class HttpServerSentEvents
{
    private readonly ILogger                     Logger;
    private readonly RequestDelegate                    NextAsync;
    private readonly IOptions<ServerSentEventServerOptions> OptionsMonitor;
    private readonly IServerSentEventDispatcher                ServerSentEventDispatcher;
    private readonly IServerSentEventSubscriptionValidation    ValidationService;

    public HttpServerSentEvents(RequestDelegate nextAsync, IOptions<ServerSentEventServerOptions> optionsMonitor, ILogger<HttpServerSentEvents> logger, IServerSentEventDispatcher serverSentEventDispatcher, IOptionalService<IServerSentEventSubscriptionValidation> validationService)
    {
        NextAsync                 = nextAsync;
        Logger                     = logger;
        OptionsMonitor             = optionsMonitor;
        ServerSentEventDispatcher = serverSentEventDispatcher;
        // The optional service's Value may be null, so GetSubscriptions checks for null before it
        // validates.
        ValidationService          = validationService.Value;

        Logger.Information("SSE Server Listening");
    }

    public async Task Invoke(HttpContext context)
    {
        // With CheckContentType on, the request is handled here only if some Accept value equals
        // text/event-stream exactly.
        if (OptionsMonitor.Value.CheckContentType && context.Request is not null && !context.Request.Headers["Accept"].Any(v => v == "text/event-stream"))
        {
            await NextAsync(context);
            return;
        }

        var listenPath = OptionsMonitor.Value.ListenPath.Trim('/');
        var authenticate = OptionsMonitor.Value.RequireAuthentication;
        var requestPath = context.Request.Path.ToString().Trim('/');

        if (!requestPath.StartsLike(listenPath))
        {
            await NextAsync(context);
            return;
        }

        if (authenticate && (context.User?.Identity?.IsAuthenticated != true))
        {
            context.Response.StatusCode = 401;
            return;
        }

        // Slashes are trimmed first. With listen path events and request /events/abc/x/,
        // Substring(6) gives /abc/x, trimming gives abc/x, and the id is abc. An empty id gets a
        // fresh GUID.
        var connectionId = requestPath.Substring(listenPath.Length).Trim('/').Split('/').FirstOrDefault();
        if (String.IsNullOrEmpty(connectionId))
        {
            connectionId = Guid.NewGuid().ToString();
        }

        try
        {
            switch (context.Request.Method)
            {
                case "GET":
                    await AcceptConnectionAsync(context, connectionId);
                    break;
                case "POST":
                    await UpdateConnectionAsync(context, connectionId);
                    break;
                default:
                    context.Response.StatusCode = 405;
                    break;
            }
        }
        catch (BadHttpRequestException badHttpRequestException)
        {
            Logger.Warning(badHttpRequestException, badHttpRequestException.Message);
            context.Response.StatusCode = badHttpRequestException.StatusCode;
        }
        catch (Exception exception)
        {
            Logger.Warning(exception, exception.Message);
            context.Response.StatusCode = 400;
        }
    }

    /// <summary>
    /// Lazily yields one subscription per query segment whose name does not start with $. The name
    /// becomes the client id and the value the selection. Parameters give the filter, the expand
    /// values joined by commas, the format (Flat when absent) and the client names, split on commas
    /// with blanks dropped.
    /// </summary>
    IEnumerable<ServerSentEventServerSubscription> GetSubscriptions(HttpContext context)
    {
        var query = (NetUriQuery)context.Request.QueryString.Value;

        foreach (var segment in query)
        {
            if (segment.Name.StartsWith("$"))
            {
                continue;
            }

            var clientId = segment.Name;
            var selection = segment.Value;
            var filter = segment.Parameters["filter"];
            var expand = String.Join(",", segment.Parameters.Where(p => p.Name.IsLike("expand")).Select(p => p.Value));
            var format = EnumEx.Parse<ServerSentEventSubscriptionFormat>(segment.Parameters.FirstOrDefault(p => p.Name.IsLike("format"))?.Value ?? "Flat", default);
            var clients = segment.Parameters.Where(p => p.Name.IsLike("client")).SelectMany(p => p.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToArray();
            var serverSubscription = new ServerSentEventServerSubscription(clientId, clients, selection, filter, expand, format);

            // Validation runs only when a validator is registered and expand is non-blank, and
            // only when the caller enumerates the sequence.
            if (ValidationService is not null && !String.IsNullOrWhiteSpace(expand))
            {
                ValidationService.ValidateSubscription(serverSubscription);
            }

            yield return serverSubscription;
        }
    }

    /// <summary>
    /// Returns null unless LogEventBody is true; otherwise returns a JSON array with only each
    /// subscription's Id, Clients and Selection.
    /// </summary>
    string GetLoggingDetails(IEnumerable<ServerSentEventSubscription> subscriptions)
    {
        if (OptionsMonitor.Value.LogEventBody != true)
        {
            return null;
        }

        return JsonSerializer.Serialize(
            subscriptions.Select(s => new { s.Id, s.Clients, s.Selection })
        );
    }

    private async Task AcceptConnectionAsync(HttpContext context, string connectionId)
    {
        var keepAlive = ((NetUriQuery)context.Request.QueryString.Value)["$keepalive"].ToTimeSpan();
        // ToArray forces parsing and validation here, outside the try below, so their exceptions
        // reach Invoke before the event stream starts.
        var connection = new ServerSentEventConnection(context, OptionsMonitor.Value, connectionId, GetSubscriptions(context).ToArray(), keepAlive);

        try
        {
            await context.StartEventsAsync(context.RequestAborted);
            using (LoggerContext.Create().SetHttpConnection(context))
            {
                Logger.Information("SSE Server Connected Client " + connection.ConnectionId, GetLoggingDetails(connection.Subscriptions));
                await ServerSentEventDispatcher.ListenAsync(connection);
            }
        }
        catch (Exception e)
        {
            // Errors after the client aborted the request are not logged, but the disconnect
            // message is logged in every case.
            if (!context.RequestAborted.IsCancellationRequested)
            {
                Logger.Error(e, "SSE Server Error listening");
            }
        }
        finally
        {
            Logger.Information("SSE Server Disconnected Client");
        }
    }

    async Task UpdateConnectionAsync(HttpContext context, string connectionId)
    {
        var subscriptions = await context.Request.ReadFromJsonAsync<ServerSentEventSubscription[]>(context.RequestAborted);
        // A JSON null body leaves the response untouched and changes no subscriptions.
        if (subscriptions is null)
        {
            return;
        }

        // A subscription sent without Clients is copied with an empty array, so none is passed on
        // with a null Clients.
        subscriptions = subscriptions.Select(s => (s.Clients is null) ? s with { Clients = Array.Empty<string>() } : s).ToArray();

        Logger.Information("SSE Server Update Client " + connectionId, GetLoggingDetails(subscriptions));

        ServerSentEventDispatcher.UpdateSubscriptions(connectionId, subscriptions);
    }
}
