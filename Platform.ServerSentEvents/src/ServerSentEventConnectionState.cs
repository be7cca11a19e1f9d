namespace Platform.ServerSentEvents;

/// <summary>
/// The state of an client connection.
/// </summary>
public enum ServerSentEventConnectionState
{
    /// <summary>
    /// The client just connected and is registered.
    /// </summary>
    Connected,

    /// <summary>
    /// The client subscriptions were changed.
    /// </summary>
    Updated,

    /// <summary>
    /// The client disconnected.
    /// </summary>
    Disconnected
}
