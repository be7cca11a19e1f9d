namespace Platform.ServerSentEvents.Models;

/// <summary>
/// Selection of server side events.
/// </summary>
/// <param name="Name">Type of object to watch.</param>
/// <param name="Filter">OData filter configuration.</param>
/// <param name="Expand">OData expand setting.</param>
/// <param name="Format">The internal format to serialize into.</param>
public record ServerSentEventSelection(string Name, string Filter, string Expand, ServerSentEventSubscriptionFormat Format);
