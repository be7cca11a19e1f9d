/*
 * Extension methods that start a background subscription, which feeds each item of an async
 * sequence to a sync or async callback until the returned object is disposed asynchronously.
 */
using System;
using System.Collections.Generic;
using Platform.Events;

namespace Platform
{
    public static class AsyncEnumerableExtensions
    {
        public static IAsyncDisposable Subscribe<TItem>(this IAsyncEnumerable<TItem> source, AsyncEventHandler<TItem> callback) => new AsyncEnumerableSubscription<TItem>(source, callback);

        public static IAsyncDisposable Subscribe<TItem>(this IAsyncEnumerable<TItem> source, EventHandler<TItem> callback) => new AsyncEnumerableSubscription<TItem>(source, callback);
    }
}
