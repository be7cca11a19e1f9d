/*
 * Exposes an event as an async stream of its arguments by handing the caller's subscribe and
 * unsubscribe actions, an optional per-argument filter and the token straight to
 * SyncEvent.ToAsyncEnumerable, which decides when subscribing and unsubscribing happen.
 */
using System.Runtime.CompilerServices;
using Platform.Events;

namespace Platform.Tasks;

/// <summary>
/// Kept only as a forwarding wrapper; each overload passes its arguments unchanged to
/// SyncEvent.ToAsyncEnumerable.
/// </summary>
[Obsolete("Use SyncEvent.ToAsyncEnumerable")]
public class EventStream
{
	#region Get

	public static IAsyncEnumerable<TEventArgs> GetAsync<TEventArgs>(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe, CancellationToken cancellationToken)
	=> SyncEvent.ToAsyncEnumerable(subscribe, unsubscribe, cancellationToken);

	public static IAsyncEnumerable<TEventArgs> GetAsync<TEventArgs>(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool> filter, [EnumeratorCancellation] CancellationToken cancellationToken)
	=> SyncEvent.ToAsyncEnumerable(subscribe, unsubscribe, filter, cancellationToken);

	#endregion
}
