/*
 * Raises multicast async handlers either one at a time or all at once. The sequential variants
 * walk the invocation list in order and await each handler before starting the next, so a handler
 * that throws stops the ones after it. The parallel variants start every handler and await them
 * together with Task.WhenAll, so failures are reported once all have finished. A null handler,
 * meaning no subscribers, completes immediately.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Events
{
    public static class AsyncEventHandlerExtensions
    {
        public static Task InvokeAsync(this AsyncEventHandler handler, object sender, CancellationToken cancellationToken = default) => handler.InvokeSequentialAsync(sender, cancellationToken);
        
        public static Task InvokeAsync<TEventArgs>(this AsyncEventHandler<TEventArgs> handler, object sender, TEventArgs args, CancellationToken cancellationToken = default) => handler.InvokeSequentialAsync(sender, args, cancellationToken);

        public static async Task InvokeSequentialAsync(this AsyncEventHandler? handler, object? sender, CancellationToken cancellationToken = default)
        {
            if (handler is null)
                return;
            // GetInvocationList returns a copy, so handlers added or removed during the loop do
            // not change this raise.
            foreach (var @delegate in handler.GetInvocationList())
                await ((AsyncEventHandler)@delegate)(sender, cancellationToken);
        }
        
        public static async Task InvokeSequentialAsync<TEventArgs>(this AsyncEventHandler<TEventArgs>? handler, object? sender, TEventArgs args, CancellationToken cancellationToken = default)
        {
            if (handler is null)
                return;
            foreach (var @delegate in handler.GetInvocationList())
                await ((AsyncEventHandler<TEventArgs>)@delegate)(sender, args, cancellationToken);
        }

        public static async Task InvokeParallelAsync(this AsyncEventHandler? handler, object? sender, CancellationToken cancellationToken = default)
        {
            if (handler is null)
                return;
            // Each handler is called while WhenAll enumerates the Select, so the handlers overlap
            // from their first await onward.
            await Task.WhenAll(handler.GetInvocationList().Cast<AsyncEventHandler>().Select(c => c(sender, cancellationToken)));
        }
        
        public static async Task InvokeParallelAsync<TEventArgs>(this AsyncEventHandler<TEventArgs>? handler, object? sender, TEventArgs args, CancellationToken cancellationToken = default)
        {
            if (handler is null)
                return;
            // Every handler gets the same args instance and token.
            await Task.WhenAll(handler.GetInvocationList().Cast<AsyncEventHandler<TEventArgs>>().Select(c => c(sender, args, cancellationToken)));
        }
    }
}
