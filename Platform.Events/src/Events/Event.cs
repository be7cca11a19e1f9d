/*
 * Adapts events reached through caller-supplied subscribe and unsubscribe delegates into
 * disposable subscriptions, async streams, queues and one-shot waits. Each helper hands those
 * delegates to a subscription or queue object, then either scopes that object with using or
 * returns it to the caller. The Wait methods block the calling thread on an AutoResetEvent that
 * the handler signals. The WaitAsync methods complete a TaskCompletionSource from the handler and
 * race it against cancellation and, in some overloads, a timeout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

namespace Platform.Events
{
    /// <summary>
    /// <para>
    /// Static class containing methods for event subscription and unsubscription with and without <see cref="IDisposable"/> wrappers, with and without <see cref="System.Threading.Tasks.Task"/>-based asynchronous handling, and others.
    /// </para>
    /// <para>
    /// Статический класс, содержащий методы подписки и отписки от событий с и без обёрток <see cref="IDisposable"/>, с и без асинхронной обработки на основе <see cref="System.Threading.Tasks.Task"/> а также другие.
    /// </para>
    /// </summary>
    /// <seealso cref="EventSubscription"/>
    /// <seealso cref="EventSubscription{TEventArgs}"/>
    /// <seealso cref="AsyncEventSubscription"/>
    /// <seealso cref="AsyncEventSubscription{TEventArgs}"/>
    /// <seealso cref="AsyncEventQueue{TEventArgs}"/>
    /// <seealso cref="IAsyncEventQueue{TEventArgs}"/>
    /// https://learn.microsoft.com/en-us/dotnet/standard/events/
    /// https://learn.microsoft.com/en-us/dotnet/standard/events/how-to-publish-events-that-conform-to-net-framework-guidelines
    public static class Event
    {
        #region Subscribe

        public static IDisposable Subscribe(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe, EventHandler callback) => new EventSubscription(subscribe, unsubscribe, callback);

        public static IDisposable Subscribe<TEventArgs>(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe, EventHandler<TEventArgs> callback) => new EventSubscription<TEventArgs>(subscribe, unsubscribe, null, callback);

        /// <summary>
        /// Generic over the handler type itself rather than the event args, so delegate types other
        /// than EventHandler can be subscribed too.
        /// </summary>
        public static IDisposable Subscribe<TEvenHandler>(Action<TEvenHandler> subscribe, Action<TEvenHandler> unsubscribe, TEvenHandler callback) => new EventHandlerSubscription<TEvenHandler>(subscribe, unsubscribe, callback);

        #endregion

        #region SubscribeAsync

        public static IDisposable SubscribeAsync(Action<AsyncEventHandler> subscribe, Action<AsyncEventHandler> unsubscribe, AsyncEventHandler callback) => new AsyncEventSubscription(subscribe, unsubscribe, callback);

        public static IDisposable SubscribeAsync<TEventArgs>(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, AsyncEventHandler<TEventArgs> callback) => new AsyncEventSubscription<TEventArgs>(subscribe, unsubscribe, null, callback);

        #endregion

        #region ToAsyncEnumerable

        /// <summary>
        /// The loop has no exit of its own, so enumeration ends only when DequeueAsync throws or
        /// the consumer stops enumerating. Because of [EnumeratorCancellation], a token given
        /// through WithCancellation is combined with the one passed here.
        /// </summary>
        public static async IAsyncEnumerable<EventArgs> ToAsyncEnumerable(Action<AsyncEventHandler> subscribe, Action<AsyncEventHandler> unsubscribe, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The using declaration disposes the queue when the enumerator is disposed or an
            // exception escapes, including after an early break in await foreach.
            using var asyncEventQueue = new AsyncEventQueue(subscribe, unsubscribe);
            while (true)
            {
                yield return await asyncEventQueue.Queue.DequeueAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Forwards with filter set to null, so every event is yielded; the named argument selects
        /// the filtered overload.
        /// </summary>
        public static IAsyncEnumerable<TEventArgs> ToAsyncEnumerable<TEventArgs>(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, CancellationToken cancellationToken) => ToAsyncEnumerable(subscribe, unsubscribe, filter: null, cancellationToken);

        public static async IAsyncEnumerable<TEventArgs> ToAsyncEnumerable<TEventArgs>(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var asyncEventQueue = new AsyncEventQueue<TEventArgs>(subscribe, unsubscribe, filter);
            while (true)
            {
                yield return await asyncEventQueue.Queue.DequeueAsync(cancellationToken);
            }
        }

        #endregion

        #region ToAsyncQueue

        /// <summary>
        /// Unlike the non-generic ToAsyncEnumerable, this takes handlers typed as
        /// AsyncEventHandler&lt;EventArgs&gt;. The queue is returned undisposed, so whatever it
        /// holds stays with the caller.
        /// </summary>
        public static IAsyncEventQueue<EventArgs> ToAsyncQueue(Action<AsyncEventHandler<EventArgs>> subscribe, Action<AsyncEventHandler<EventArgs>> unsubscribe) => new AsyncEventQueue<EventArgs>(subscribe, unsubscribe, null);

        public static IAsyncEventQueue<TEventArgs> ToAsyncQueue<TEventArgs>(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter = null) => new AsyncEventQueue<TEventArgs>(subscribe, unsubscribe, filter);

        #endregion

        #region Wait

        /// <summary>
        /// With an infinite timeout, WaitOne never returns false, so this overload blocks until the
        /// event fires and never throws TimeoutException.
        /// </summary>
        public static void Wait(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe) => Wait(subscribe, unsubscribe.Invoke, Timeout.InfiniteTimeSpan);

        public static void Wait(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe, TimeSpan timeout)
        {
            // Created unsignaled so that WaitOne waits for a raise after subscription. It is
            // declared before the subscription, so it is disposed after unsubscription, once the
            // handler is detached.
            using var autoResetEvent = new AutoResetEvent(false);
            EventHandler callback = (s, e) => autoResetEvent.Set();
            using (new EventSubscription(subscribe, unsubscribe, callback))
            {
                // WaitOne returns false only when the timeout elapses without the handler calling
                // Set.
                if (!autoResetEvent.WaitOne(timeout))
                {
                    throw new TimeoutException();
                }
            }
        }

        public static TEventArgs Wait<TEventArgs>(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe) => Wait(subscribe, unsubscribe.Invoke, Timeout.InfiniteTimeSpan);

        public static TEventArgs Wait<TEventArgs>(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe, TimeSpan timeout)
        {
            using var autoResetEvent = new AutoResetEvent(false);
            // Written by the handler and read only after unsubscription. If the event is raised
            // again between the wake-up and unsubscription, the later args are the ones returned.
            TEventArgs eventArgs = default;
            EventHandler<TEventArgs> callback = (s, e) =>
            {
                eventArgs = e;
                autoResetEvent.Set();
            };
            using (new EventSubscription<TEventArgs>(subscribe, unsubscribe, null, callback))
            {
                if (!autoResetEvent.WaitOne(timeout))
                {
                    throw new TimeoutException();
                }
            }
            return eventArgs;
        }

        #endregion

        #region WaitAsync

        public static async Task WaitAsync(Action<AsyncEventHandler> subscribe, Action<AsyncEventHandler> unsubscribe, CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously keeps the code after the await, including
            // unsubscription, from running inline on the thread that raised the event inside the
            // handler.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            AsyncEventHandler callback = (s, c) =>
            {
                // TrySetResult rather than SetResult, because the event may fire repeatedly or
                // after cancellation has already completed the task; later attempts become no-ops.
                tcs.TrySetResult();
                return Task.CompletedTask;
            };
            // If the token is already canceled, Register runs the callback at once, so the awaited
            // task faults with cancellation right after subscribing. The usings dispose in reverse
            // order, so the handler is unsubscribed before the registration is removed.
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            using (new AsyncEventSubscription(subscribe, unsubscribe, callback))
            {
                await tcs.Task;
            }
        }

        public static async Task WaitAsync(Action<AsyncEventHandler> subscribe, Action<AsyncEventHandler> unsubscribe, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            AsyncEventHandler callback = (s, c) =>
            {
                tcs.TrySetResult();
                return Task.CompletedTask;
            };
            // The source cancels itself after the timeout. Timeout.InfiniteTimeSpan never triggers
            // it.
            using var timeoutCancellationTokenSource = new CancellationTokenSource(timeout);
            // A timeout completes the task with TimeoutException, while caller cancellation yields
            // a canceled task, so callers can tell the two apart. Whichever source completes first
            // wins.
            using (timeoutCancellationTokenSource.Token.Register(() => tcs.TrySetException(new TimeoutException())))
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            using (new AsyncEventSubscription(subscribe, unsubscribe, callback))
            {
                await tcs.Task;
            }
        }

        public static async Task<TEventArgs> WaitAsync<TEventArgs>(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<TEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler ignores its sender and token and completes with the event args e.
            AsyncEventHandler<TEventArgs> callback = (s, e, c) =>
            {
                tcs.TrySetResult(e);
                return Task.CompletedTask;
            };
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            using (new AsyncEventSubscription<TEventArgs>(subscribe, unsubscribe, null, callback))
            {
                // Awaiting inside the using means unsubscription happens only after the result or
                // the exception arrives.
                return await tcs.Task;
            }
        }

        public static async Task<TEventArgs> WaitAsync<TEventArgs>(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<TEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            AsyncEventHandler<TEventArgs> callback = (s, e, c) =>
            {
                tcs.TrySetResult(e);
                return Task.CompletedTask;
            };
            using var timeoutCancellationTokenSource = new CancellationTokenSource(timeout);
            using (timeoutCancellationTokenSource.Token.Register(() => tcs.TrySetException(new TimeoutException())))
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            using (new AsyncEventSubscription<TEventArgs>(subscribe, unsubscribe, null, callback))
            {
                return await tcs.Task;
            }
        }

        #endregion
    }
}
