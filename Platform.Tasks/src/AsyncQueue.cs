/*
 * Wraps a Queue so that every member works on it under one private lock object, and adds async
 * waiting on top. Enqueue adds the item and then sets an auto-reset signal. The async dequeue and
 * peek methods try the queue under the lock and, when it is empty, await that signal and try
 * again. ToAsyncEnumerable streams items through DequeueAsync, and Dispose clears the queue and
 * disposes the signal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// A queue that mixes async and sync operations
    /// </summary>
    public sealed class AsyncQueue<TItemType> : IDisposable
    {
        public int Count
        {
            get
            {
                lock (Lock)
                {
                    return Queue.Count;
                }
            }
        }

        public void Clear()
        {
            lock (Lock)
            {
                Queue.Clear();
            }
        }

        public bool Contains(TItemType item)
        {
            lock (Lock)
            {
                return Queue.Contains(item);
            }
        }

        public void CopyTo(TItemType[] array, int arrayIndex)
        {
            lock (Lock)
            {
                Queue.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// Does not wait: on an empty queue Queue.Dequeue throws InvalidOperationException, as Peek
        /// does below.
        /// </summary>
        public TItemType Dequeue()
        {
            lock (Lock)
            {
                return Queue.Dequeue();
            }
        }

        public void Enqueue(TItemType item)
        {
            lock (Lock)
            {
                Queue.Enqueue(item);
            }

            // The item is already queued when the signal is set, so a woken consumer finds it on
            // its next try unless another consumer took it first.
            Signal.Set();
        }

        public TItemType Peek()
        {
            lock (Lock)
            {
                return Queue.Peek();
            }
        }

        /// <summary>
        /// The loop retries because a wake-up does not promise an item; another consumer may have
        /// dequeued it between the signal and the lock.
        /// </summary>
        public async Task<TItemType> DequeueAsync(CancellationToken cancellationToken = default)
        {
            while (true)
            {
                lock (Lock)
                {
                    // The token is passed only to the wait, so an item already queued is returned
                    // even if cancellation was already requested.
                    if (Queue.TryDequeue(out TItemType result))
                        return result;
                }
                await Signal.WaitAsync(cancellationToken);
            }
        }

        public async Task<TItemType> PeekAsync(CancellationToken cancellationToken = default)
        {
            while (true)
            {
                lock (Lock)
                {
                    // A peek takes nothing away, so it sets the auto-reset signal again for any
                    // other waiting consumer.
                    if (Queue.TryPeek(out TItemType result))
                    {
                        Signal.Set();
                        return result;
                    }
                }
                await Signal.WaitAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Example: with a one-second timeout, a consumer woken at 0.9 seconds that loses the item
        /// to another consumer waits up to another full second, nearly two seconds in all.
        /// </summary>
        public async Task<TItemType> DequeueAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                lock (Lock)
                {
                    if (Queue.TryDequeue(out TItemType result))
                        return result;
                }
                // The timeout covers each wait, not the whole call, so the total wait may go past
                // it. A wait that times out throws TimeoutException.
                if (!await Signal.WaitAsync(timeout, cancellationToken))
                    throw new TimeoutException();
            }
        }

        public async Task<TItemType> PeekAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                lock (Lock)
                {
                    if (Queue.TryPeek(out TItemType result))
                    {
                        // Like PeekAsync, this sets the signal again so the item stays visible to
                        // other waiters.
                        Signal.Set();
                        return result;
                    }
                }
                if (!await Signal.WaitAsync(timeout, cancellationToken))
                    throw new TimeoutException();
            }
        }

        public TItemType[] ToArray()
        {
            lock (Lock)
            {
                return Queue.ToArray();
            }
        }

        public void TrimExcess()
        {
            lock (Lock)
            {
                Queue.TrimExcess();
            }
        }

        /// <summary>
        /// Returns false with a default result on an empty queue, never waiting.
        /// </summary>
        public bool TryDequeue([MaybeNullWhen(false)] out TItemType result)
        {
            lock (Lock)
            {
                return Queue.TryDequeue(out result);
            }
        }

        public bool TryPeek([MaybeNullWhen(false)] out TItemType result)
        {
            lock (Lock)
            {
                return Queue.TryPeek(out result);
            }
        }

        private readonly Queue<TItemType> Queue = new Queue<TItemType>();
        private readonly object Lock = new object();
        private readonly AsyncAutoResetEvent Signal = new AsyncAutoResetEvent(false);

        public void Dispose()
        {
            lock (Lock)
            {
                Queue.Clear();
                // The queue is cleared inside the lock, so a caller that takes the lock afterwards
                // sees Count as zero.
                Signal.Dispose();
            }
        }

        /// <summary>
        /// The loop has no exit of its own; enumeration ends only when DequeueAsync throws, for
        /// example once the token is canceled. EnumeratorCancellation lets a token given through
        /// WithCancellation reach this parameter.
        /// </summary>
        public async IAsyncEnumerable<TItemType> ToAsyncEnumerable([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            while (true)
            {
                yield return await DequeueAsync(cancellationToken);
            }
        }
    }
}
