namespace Platform.ServerSentEvents.Models;

/// <summary>
/// A server subscription of a server side event.
/// </summary>
/// <param name="Id">Gets the type of event this subscription is for.</param>
/// <param name="Servers">Gets a list of servers for which this event is subscribed to.</param>
public record ServerSentEventProxySubscription(string Id, string[] Servers)
{
    /// <summary>
    /// Delivered events have this name.
    /// </summary>
    public const string EventName = "SubscriptionInfo";

   /// <summary>
    /// Delivered events have this ID.
    /// </summary>
    public const string EventId = "SSE";
}
