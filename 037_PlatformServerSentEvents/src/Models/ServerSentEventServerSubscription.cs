using System;

namespace Platform.ServerSentEvents.Models;

public record ServerSentEventServerSubscription : ServerSentEventSubscription
{
    public ServerSentEventServerSubscription(ServerSentEventSubscription subscription) : base(subscription.Id, subscription.Clients, subscription.Selection)
    {
    }

    internal bool? SendAll      { get; set; }
    internal Delegate FilterCallback { get; set; }
}
