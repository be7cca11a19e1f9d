namespace Platform.ServerSentEvents.Models;

/// <summary>
/// A subscription of a server side event.
/// </summary>
/// <param name="Id">Gets the type of event this subscription is for.</param>
/// <param name="Clients">Gets a list of clients for which this event is subscribed to.</param>
/// <param name="Selection">The selection options.</param>
public record ServerSentEventSubscription(string Id, string[] Clients, ServerSentEventSelection Selection);
