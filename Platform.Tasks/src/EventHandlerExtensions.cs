/*
 * Raises the async event delegates declared below by walking a multicast delegate's invocation
 * list, either awaiting each subscriber in turn or starting all of them under Task.WhenAll. A null
 * delegate means no subscribers and finishes at once; the token is only passed on, never checked
 * here.
 */
namespace Platform.Tasks;

public delegate Task AsyncEventHandler(object sender, CancellationToken cancellationToken);
public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs args, CancellationToken cancellationToken);


public static class EventHandlerExtensions
{
	/// <summary>
	/// Defaults to sequential order, so each handler finishes before the next one starts.
	/// </summary>
	public static Task InvokeAsync(this AsyncEventHandler? handler, object sender, CancellationToken cancellationToken = default)
	=> handler.InvokeSequentialAsync(sender, cancellationToken);

	public static Task InvokeAsync<TEventArgs>(this AsyncEventHandler<TEventArgs>? handler, object sender, TEventArgs args, CancellationToken cancellationToken = default)
	=> handler.InvokeSequentialAsync(sender, args, cancellationToken);

	public static async Task InvokeSequentialAsync(this AsyncEventHandler? handler, object sender, CancellationToken cancellationToken = default)
	{
		if (handler is null) return;

		// Handlers run in subscription order; if one throws, the exception ends the loop and the
		// later handlers are not called.
		foreach (var callback in handler.GetInvocationList().Cast<AsyncEventHandler>())
			await callback(sender, cancellationToken);
	}

	public static async Task InvokeSequentialAsync<TEventArgs>(this AsyncEventHandler<TEventArgs>? handler, object sender, TEventArgs args, CancellationToken cancellationToken = default)
	{
		if (handler is null) return;

		foreach (var callback in handler.GetInvocationList().Cast<AsyncEventHandler<TEventArgs>>())
			await callback(sender, args, cancellationToken);
	}


	public static async Task InvokeParallelAsync(this AsyncEventHandler? handler, object sender, CancellationToken cancellationToken = default)
	{
		if (handler is null) return;

		// Task.WhenAll enumerates the lazy Select, which starts every handler before any waiting,
		// and the await rethrows a fault once all finish; a handler that throws before returning
		// its task stops the rest from starting.
		await Task.WhenAll(handler.GetInvocationList().Cast<AsyncEventHandler>().Select(c => c(sender, cancellationToken)));
	}

	public static async Task InvokeParallelAsync<TEventArgs>(this AsyncEventHandler<TEventArgs>? handler, object sender, TEventArgs args, CancellationToken cancellationToken = default)
	{
		if (handler is null) return;

		await Task.WhenAll(handler.GetInvocationList().Cast<AsyncEventHandler<TEventArgs>>().Select(c => c(sender, args, cancellationToken)));
	}
}
