namespace Platform.ServerSentEvents.Models;

/// <summary>
/// An event as sent through IServerSentEventServer, with its data type.
/// </summary>
internal record ServerSentEvent<TEventData> : ServerSentEvent where TEventData : class
{
    public ServerSentEvent(TEventData data, string name, object context = null)
        : base(data, name, context)
    {
    }
}
