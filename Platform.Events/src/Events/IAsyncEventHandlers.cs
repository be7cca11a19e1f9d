/*
 * Delegates for event handlers that return a Task and accept a cancellation token.
 */
namespace Platform.Events;

public delegate Task AsyncEventHandler(object sender, CancellationToken cancellationToken);

public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs args, CancellationToken cancellationToken);
