/*
 * A first-in, first-out queue that runs every operation on the inner Queue<T> under one shared
 * lock, and adds a signal so consumers can await items. Enqueue adds under the lock and then sets
 * Signal. DequeueAsync and PeekAsync try the queue under the lock and await Signal whenever it is
 * empty. The synchronous Dequeue and Peek throw from Queue<T> on an empty queue instead of
 * waiting.
 */
namespace Platform.Implementation
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;
    using Platform.Tasks;

    public class AsyncQueue<T>
    {
        /// <summary>
        /// Every member here reads or changes this only while holding Lock, and subclass code has
        /// to do the same to keep that rule.
        /// </summary>
        protected readonly Queue<T> Queue = new();

        protected readonly object Lock = new object();
        /// <summary>
        /// Starts unset; Enqueue sets it, and the async readers wait on it when they find the queue
        /// empty.
        /// </summary>
        protected readonly AsyncAutoResetEvent Signal = new AsyncAutoResetEvent(false);

        /// <summary>
        /// The result is a snapshot, since other threads may change the queue as soon as the lock
        /// is released.
        /// </summary>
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

        public bool Contains(T item)
        {
            lock (Lock)
            {
                return Queue.Contains(item);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (Lock)
            {
                Queue.CopyTo(array, arrayIndex);
            }
        }

        public T Dequeue()
        {
            lock (Lock)
            {
                return Queue.Dequeue();
            }
        }

        public void Enqueue(T item)
        {
            lock (Lock)
            {
                Queue.Enqueue(item);
            }

            // The signal is set only after the item is queued and the lock is released, so a woken
            // waiter that takes the lock finds the item.
            Signal.Set();
        }

        public T Peek()
        {
            lock (Lock)
            {
                return Queue.Peek();
            }
        }

        public async Task<T> DequeueAsync(CancellationToken cancellationToken = default)
        {
            // Retries because C# forbids await inside a lock, so another caller may take the item
            // between the signal and the retry. A signal left set with nothing queued can also
            // wake this call on an empty queue.
            while (true)
            {
                lock (Lock)
                {
                    if (Queue.TryDequeue(out T result))
                    {
                        return result;
                    }
                }

                await Signal.WaitAsync(cancellationToken);
            }
        }

        public async Task<T> PeekAsync(CancellationToken cancellationToken = default)
        {
            while (true)
            {
                T result;
                bool found;
                lock (Lock)
                {
                    found = Queue.TryPeek(out result);
                }

                if (found)
                {
                    // Peek leaves the item in place, so the signal is passed on to let another
                    // waiter see the item.
                    Signal.Set();
                    return result;
                }

                await Signal.WaitAsync(cancellationToken);
            }
        }

        public async Task<T> DequeueAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                lock (Lock)
                {
                    if (Queue.TryDequeue(out T result))
                    {
                        return result;
                    }
                }

                // The wait's result is discarded, so the timeout limits each single wait rather
                // than the whole call.
                await Signal.WaitAsync(timeout, cancellationToken);
            }
        }

        public async Task<T> PeekAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                T result;
                bool found;
                lock (Lock)
                {
                    found = Queue.TryPeek(out result);
                }

                if (found)
                {
                    // The peeked item stays queued, so the signal is passed on, as in the untimed
                    // overload.
                    Signal.Set();
                    return result;
                }

                await Signal.WaitAsync(timeout, cancellationToken);
            }
        }

        public T[] ToArray()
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

        public bool TryDequeue([MaybeNullWhen(false)] out T result)
        {
            lock (Lock)
            {
                return Queue.TryDequeue(out result);
            }
        }

        public bool TryPeek([MaybeNullWhen(false)] out T result)
        {
            lock (Lock)
            {
                return Queue.TryPeek(out result);
            }
        }
    }
}
