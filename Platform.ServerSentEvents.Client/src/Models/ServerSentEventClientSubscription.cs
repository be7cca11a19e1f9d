using Platform.ServerSentEvents;
using Platform.ServerSentEvents.Models;

namespace Platform.ServerSentEvents.Models;

/// <summary>
/// Type of a client subscription.
/// </summary>
/// <param name="Destination">Destination to subscribe to.</param>
/// <param name="Selection">Optional selection criteria for events.</param>
/// <param name="Callback">Callback for subscription.</param>
/// <param name="EventDataType">Type of the data for client subscriptions.</param>
/// <param name="Clients">Clients to subscribe with - only required for client selection events.</param>
public record ServerSentEventClientSubscription(
    ServerSentEventDestination Destination,
    ServerSentEventSelection Selection,
    Func<object, CancellationToken, Task> CallbackAsync,
    Action<object> Callback,
    Type EventDataType,
    string SubscriptionId,
    string[] Clients)
{
    /// <summary>
    /// Create a subscription for a specific client.
    /// </summary>
    /// <typeparam name="TEventType">Type of event to subscribe to.</typeparam>
    /// <param name="destination"></param>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <param name="client">Client name to subscribe with.</param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription Create<TEventType>(ServerSentEventDestination destination, ServerSentEventSelection selection, Func<TEventType, CancellationToken, Task> callback, string client) =>
        new ServerSentEventClientSubscription(destination, selection, (o, c) => callback((TEventType)o, c), null, typeof(TEventType), null, client != null ? client.AsArray() : null);

    /// <summary>
    /// Create a subscription for all clients.
    /// </summary>
    /// <typeparam name="TEventType">Type of event to subscribe to.</typeparam>
    /// <param name="destination"></param>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription Create<TEventType>(ServerSentEventDestination destination, ServerSentEventSelection selection, Func<TEventType, CancellationToken, Task> callback) =>
        new ServerSentEventClientSubscription(destination, selection, (o, c) => callback((TEventType)o, c), null, typeof(TEventType), null, null);

    /// <summary>
    /// Create a subscription for this channel for a specific client.
    /// </summary>
    /// <typeparam name="TEventType">Type of event to subscribe to.</typeparam>
    /// <param name="destination"></param>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <param name="client">Client name to subscribe with.</param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription Create<TEventType>(ServerSentEventDestination destination, ServerSentEventSelection selection, Action<TEventType> callback, string client) =>
        new ServerSentEventClientSubscription(destination, selection, null, o => callback((TEventType)o), typeof(TEventType), null, client != null ? client.AsArray() : null);

    /// <summary>
    /// Create a subscription for this channel for all clients.
    /// </summary>
    /// <typeparam name="TEventType">Type of event to subscribe to.</typeparam>
    /// <param name="destination"></param>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription Create<TEventType>(ServerSentEventDestination destination, ServerSentEventSelection selection, Action<TEventType> callback) =>
        new ServerSentEventClientSubscription(destination, selection, null, o => callback((TEventType)o), typeof(TEventType), null, null);

    /// <summary>
    /// Create a subscription.
    /// </summary>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <param name="eventDataType">Type of the data for client subscriptions.</param>
    /// <param name="client">Client name to subscribe with.</param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription Create(ServerSentEventDestination destination, ServerSentEventSelection selection, Func<object, CancellationToken, Task> callback, Type eventDataType, string client) =>
        new ServerSentEventClientSubscription(destination, selection, callback, null, eventDataType, null, client != null ? client.AsArray() : null);

    /// <summary>
    /// Create a subscription.
    /// </summary>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <param name="eventDataType">Type of the data for client subscriptions.</param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription Create(ServerSentEventDestination destination, ServerSentEventSelection selection, Func<object, CancellationToken, Task> callback, Type eventDataType) =>
        new ServerSentEventClientSubscription(destination, selection, callback, null, eventDataType, null, null);

    /// <summary>
    /// Create a subscription.
    /// </summary>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <param name="eventDataType">Type of the data for client subscriptions.</param>
    /// <param name="client">Client name to subscribe with.</param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription Create(ServerSentEventDestination destination, ServerSentEventSelection selection, Action<object> callback, Type eventDataType, string client) =>
        new ServerSentEventClientSubscription(destination, selection, null, callback, eventDataType, null, client != null ? client.AsArray() : null);

    /// <summary>
    /// Create a subscription.
    /// </summary>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <param name="eventDataType">Type of the data for client subscriptions.</param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription Create(ServerSentEventDestination destination, ServerSentEventSelection selection, Action<object> callback, Type eventDataType) =>
        new ServerSentEventClientSubscription(destination, selection, null, callback, eventDataType, null, null);

    /// <summary>
    /// Create a subscription for proxied registration targets.
    /// </summary>
    /// <param name="selection"></param>
    /// <param name="callback"></param>
    /// <param name="subscriptionId">Unique id of the subscription.</param>
    /// <param name="clients">The clients to subscribe to.</param>
    /// <returns>Subscription instance.</returns>
    public static ServerSentEventClientSubscription CreateProxy(ServerSentEventDestination destination, ServerSentEventSelection selection, Action<object> callback, string subscriptionId, string[] clients) =>
        new ServerSentEventClientSubscription(destination, selection, null, callback, null, subscriptionId, clients);

    /// <summary>
    /// Every factory sets exactly one of Callback or CallbackAsync, so this is 1 for any
    /// factory-built subscription. A value of 0 or 2 is only possible when the record constructor
    /// is called directly or a copy is made with a with-expression, so callers can check it to
    /// reject a subscription that has no handler or two handlers. The typed factories wrap the
    /// handler in a lambda that casts the incoming object to TEventType, so an event whose data is
    /// not that type throws InvalidCastException when the handler runs, not when the subscription
    /// is created. CreateProxy is the only factory that sets SubscriptionId, and it leaves
    /// EventDataType null, so code that reads EventDataType must allow for null on proxy
    /// subscriptions. When a single client name is passed as null, Clients becomes null, the same
    /// value the all-clients overloads produce. The single-client and all-clients forms therefore
    /// cannot be told apart once created.
    /// </summary>
    public int CallbackCount => (Callback == null ? 0 : 1) + (CallbackAsync == null ? 0 : 1);
}
