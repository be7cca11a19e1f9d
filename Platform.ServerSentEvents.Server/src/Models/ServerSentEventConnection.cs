/*
 * Connection model that holds the HTTP context, options, id, subscriptions and keep-alive interval
 * of one event stream, and exposes them through IServerSentEventServerConnection.
 */
using System;
using Microsoft.AspNetCore.Http;

using Platform.ServerSentEvents.Options;

namespace Platform.ServerSentEvents.Models;

public class ServerSentEventConnection : IServerSentEventServerConnection
{
    public ServerSentEventConnection(HttpContext httpContext, ServerSentEventServerOptions options, string connectionId, ServerSentEventServerSubscription[] subscriptions, TimeSpan? keepAlive)
    {
        HttpContext   = httpContext;
        Options       = options;
        ConnectionId  = connectionId;
        Subscriptions = subscriptions;
        KeepAlive     = keepAlive;
    }

    public HttpContext HttpContext { get; init; }

    public ServerSentEventServerOptions Options { get; init; }

    public string ConnectionId { get; init; }

    public ServerSentEventServerSubscription[] Subscriptions { get; init; }

    public ServerSentEventServerSubscription[] GetSubscriptions()
    {
        return Subscriptions;
    }

    /// <summary>
    /// Builds a new connection instead of changing this one. Every value except the subscriptions
    /// carries over, and LastEventTime starts unset on the copy.
    /// </summary>
    internal ServerSentEventConnection UpdateSubscriptions(ServerSentEventServerSubscription[] subscriptions)
    {
        return new ServerSentEventConnection(HttpContext, Options, ConnectionId, subscriptions, KeepAlive);
    }

    public TimeSpan? KeepAlive     { get; init; }
    /// <summary>
    /// Can only be set inside the assembly; the constructor leaves it null.
    /// </summary>
    public TimeSpan? LastEventTime { get; internal set; }
}
