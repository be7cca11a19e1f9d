/*
 * Turns a message-bus subscription into an async stream of results. LoadAsync marks the request to
 * subscribe and to load initial data. It calls Subscribe to build Enumerable from Observable with
 * optional tag and origin filters, then awaits the remote response through the topic master.
 * CloseAsync disposes the stream before it sends the closing request. GetAsyncEnumerator hands out
 * enumerators from Enumerable, so it works only after Subscribe has run.
 */
using Platform.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.CodeGen
{
    public class MessageBusSubscriptionEnumerable<TRequest, TResult, This> : MessageBusSubscription<TRequest, This>, IAsyncEnumerable<TResult>
        where TRequest : MessageBusSubscriptionRequest, new()
        where This : MessageBusSubscriptionEnumerable<TRequest, TResult, This>
    {
        /// <summary>
        /// Source of pushed results, which Subscribe wraps with filters; only the constructors that
        /// take an observable set it.
        /// </summary>
        protected IObservable<TResult> Observable;
        /// <summary>
        /// Built by Subscribe and disposed by Unsubscribe; it is null until Subscribe first runs.
        /// </summary>
        protected Platform.Tasks.ObservableAsyncEnumerable<TResult> Enumerable;

        public MessageBusSubscriptionEnumerable(IMessageBusTopicMaster restMaster, string subject, TRequest request = null)
            : base(restMaster, subject, request)
        {
        }

        public MessageBusSubscriptionEnumerable(IMessageBusTopicMaster restMaster, string subject, IObservable<TResult> observable)
            : base(restMaster, subject)
        {
            Observable = observable;
        }

        public MessageBusSubscriptionEnumerable(IMessageBusTopicMaster restMaster, string subject, TRequest request, IObservable<TResult> observable)
            : base(restMaster, subject, request)
        {
            Observable = observable;
        }

        /// <summary>
        /// Subscribe copies this value onto Enumerable, so it must be set before LoadAsync; later
        /// changes do not reach a stream that already exists.
        /// </summary>
        public TimeSpan? ReadTimeout { get; set; }

        protected virtual async Task<TResult> GetResultsAsync(CancellationToken cancellationToken)
        {
            return await Master.GetResponseAsync<TRequest, TResult>(SubjectName, Request, cancellationToken);
        }

        protected override void Subscribe()
        {
            var observable = Observable;

            // The filter applies only when tags are given and TResult implements IObjectWithTag.
            // The lambda reads Request.Tags for each item and compares case-insensitively, so tags
            // {"Alpha"} pass an item tagged "alpha".
            if (Request.Tags != null && Request.Tags.Length != 0 && typeof(IObjectWithTag).IsAssignableFrom(typeof(TResult)))
            {
                observable = observable
                    .Where(c => Request.Tags.Contains(((IObjectWithTag)c).Tag, StringComparer.InvariantCultureIgnoreCase));
            }

            // An item passes when IsPatternMatch reports a match against at least one origin
            // pattern; a null or empty list leaves the stream unfiltered.
            if (Request.Origins != null && Request.Origins.Length != 0 && typeof(IObjectWithOrigin).IsAssignableFrom(typeof(TResult)))
            {
                observable = observable
                    .Where(c => Request.Origins.Any(o => ((IObjectWithOrigin)c).Origin.IsPatternMatch(o)));
            }

            Enumerable = observable.ToAsyncEnumerableStream();
            Enumerable.ReadTimeout = ReadTimeout;
        }

        protected override void Unsubscribe()
        {
            Enumerable?.Dispose();
        }

        public virtual async Task<TResult> LoadAsync(CancellationToken cancellationToken)
        {
            Request.Subscribe = true;
            Request.LoadInitialData = true;

            Subscribe(); // Note: we need to subscribe first, in case the response comes in before the subscription confirm

            var result = await GetResultsAsync(cancellationToken);

            // Reached only after a response arrives; if GetResultsAsync throws, IsActive keeps its
            // old value while the stream built by Subscribe stays in place.
            IsActive = true;

            return result;
        }

        public virtual async Task<TResult> CloseAsync(CancellationToken cancellationToken)
        {
            Request.Subscribe = false;
            Request.LoadInitialData = true;

            Unsubscribe(); // Note: in reverse order

            var result = await GetResultsAsync(cancellationToken);

            IsActive = false;

            return result;
        }

        public IAsyncEnumerator<TResult> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            if (Enumerable is null)
            {
                throw new NotSupportedException("Not subscribed to a source");
            }

            return Enumerable.GetAsyncEnumerator(cancellationToken);
        }
    }
}
