/*
 * Contract for an async-enumerable, async-disposable event source that exposes its AsyncQueue.
 */
using Platform.Tasks;

namespace Platform;

public interface IEventQueue<TEventArgs> : IAsyncEnumerable<TEventArgs>, IAsyncDisposable
{
    AsyncQueue<EventArgs> Queue { get; }
}
