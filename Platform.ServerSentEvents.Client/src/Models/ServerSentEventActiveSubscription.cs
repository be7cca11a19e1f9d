namespace Platform.ServerSentEvents.Models;

/// <summary>
/// The client subscriptions of one event type, destination and selection, merged into the one
/// subscription the server sees (its Id, the union of their clients); an event for it goes to
/// every callback.
/// </summary>
internal class ServerSentEventActiveSubscription
{
    private ServerSentEventClientSubscription[] Subscriptions;

    public ServerSentEventActiveSubscription(ServerSentEventClientSubscription subscription)
    {
        Id = subscription.SubscriptionId ?? Guid.NewGuid().ToString("N");
        EventDataType = subscription.EventDataType;
        Destination = subscription.Destination;
        Selection = subscription.Selection;
        Subscriptions = new[] { subscription };
    }

    public string Id { get; }
    public Type? EventDataType { get; }
    public ServerSentEventDestination Destination { get; }
    public ServerSentEventSelection Selection { get; }

    public string[] Clients => Subscriptions.SelectMany(s => s.Clients ?? Array.Empty<string>()).Distinct().ToArray();

    public int CallbackCount => Subscriptions.Sum(s => s.CallbackCount);

    public void AddSubscription(ServerSentEventClientSubscription subscription)
    {
        lock (this)
        {
            Subscriptions = Subscriptions.Append(subscription).ToArray();
        }
    }

    /// <summary>
    /// Removes the subscription with the same callbacks and id; its clients may be another array.
    /// </summary>
    public void RemoveSubscription(ServerSentEventClientSubscription subscription)
    {
        lock (this)
        {
            var index = Array.FindIndex(Subscriptions, s => s.Callback == subscription.Callback && s.CallbackAsync == subscription.CallbackAsync && s.SubscriptionId == subscription.SubscriptionId);
            if (index >= 0)
            {
                Subscriptions = Subscriptions.Where((_, i) => i != index).ToArray();
            }
        }
    }

    public async Task InvokeAsync(object data, CancellationToken cancellationToken)
    {
        foreach (var subscription in Subscriptions)
        {
            subscription.Callback?.Invoke(data);
            if (subscription.CallbackAsync is not null)
            {
                await subscription.CallbackAsync(data, cancellationToken);
            }
        }
    }
}
