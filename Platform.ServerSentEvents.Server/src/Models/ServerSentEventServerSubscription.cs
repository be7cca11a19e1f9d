/*
 * Server-side subscription record that adds internal SendAll and FilterCallback settings. It is
 * built either from a client subscription, keeping that subscription's Selection, or from parts
 * that are assembled into a new ServerSentEventSelection.
 */
using System;

namespace Platform.ServerSentEvents.Models;

public record ServerSentEventServerSubscription : ServerSentEventSubscription
{
    public ServerSentEventServerSubscription(ServerSentEventSubscription subscription) : base(subscription.Id, subscription.Clients, subscription.Selection)
    {
    }

    public ServerSentEventServerSubscription(string id, string[] clients, string name, string filter, string expand, ServerSentEventSubscriptionFormat format) : base(id, clients, new ServerSentEventSelection(name, filter, expand, format))
    {
    }

    internal bool? SendAll      { get; set; }
    internal Delegate FilterCallback { get; set; }
}
