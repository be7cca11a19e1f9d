/*
 * Contract for an event queue that works as both an async sequence and its own enumerator.
 */
using Platform.Tasks;

namespace Platform;

public interface IAsyncEventQueue<TEventArgs> : IAsyncEnumerable<TEventArgs>, IAsyncEnumerator<TEventArgs>, IAsyncDisposable, IDisposable
{
    AsyncQueue<TEventArgs> Queue { get; }
}
