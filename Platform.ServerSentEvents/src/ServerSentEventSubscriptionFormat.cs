namespace Platform.ServerSentEvents;

/// <summary>
/// The format to serialize event objects into.
/// </summary>
public enum ServerSentEventSubscriptionFormat
{
    /// <summary>
    /// Don't serialize references and ignore cycles.
    /// </summary>
    Flat,
    
    /// <summary>
    /// Include all references and don't ignore cycles.
    /// </summary>
    Recursive
}
