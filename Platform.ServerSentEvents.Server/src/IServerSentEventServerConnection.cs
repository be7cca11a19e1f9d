/*
 * Public view of a connection that exposes its HTTP context, its id and its current server
 * subscriptions.
 */
using Platform.ServerSentEvents.Models;

#nullable enable
namespace Platform.ServerSentEvents;

public interface IServerSentEventServerConnection
{
    Microsoft.AspNetCore.Http.HttpContext HttpContext { get; }
    string ConnectionId { get; }
    ServerSentEventServerSubscription[] GetSubscriptions();
}
