/*
 * Wraps a subscription to one subject on a topic master. Starting or stopping flips flags on a
 * shared request object and sends that request through the master, and disposal stops a
 * subscription that is still active. The generic This parameter lets StartAsync and StopAsync
 * return the derived type for chaining. Subscribe and Unsubscribe are hooks that run before each
 * request is sent. The enumerable variant fixes the request type to MessageBusSubscriptionRequest
 * and only forwards its constructors.
 */
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.MessageBus.Models;
using System.Reactive.Subjects;
using System;

namespace Platform.MessageBus.CodeGen
{
    public class MessageBusSubscription : MessageBusSubscription<MessageBusSubscriptionRequest, MessageBusSubscription>
    {
        public MessageBusSubscription(IMessageBusTopicMaster restMaster, string subject) : base(restMaster, subject) { }
        public MessageBusSubscription(IMessageBusTopicMaster restMaster, string subject, MessageBusSubscriptionRequest request) : base(restMaster, subject, request) { }
    }    

    public class MessageBusSubscription<TRequest, This> : IAsyncDisposable 
        where TRequest : MessageBusSubscriptionRequest, new() 
        where This: MessageBusSubscription<TRequest, This>
    {
        protected readonly IMessageBusTopicMaster Master;
        protected readonly TRequest Request;
        protected readonly string SubjectName;
        /// <summary>
        /// Set to true only after a start request completes, and to false after a stop request
        /// completes; DisposeAsync reads it.
        /// </summary>
        protected bool IsActive;

        public MessageBusSubscription(IMessageBusTopicMaster restMaster,  string subject): this(restMaster, subject, new TRequest()) { }
        protected MessageBusSubscription(IMessageBusTopicMaster restMaster, string subject, TRequest request)
        {
            Master = restMaster;
            Request = request;
            SubjectName = subject;
            // A key supplied by the caller is kept; otherwise a new GUID string identifies this
            // subscription across its start and stop requests.
            Request.SubscriptionKey ??= Guid.NewGuid().ToString();
        }
        public string SubscriptionKey => Request.SubscriptionKey;
        
        protected virtual async Task GetResponseAsync(CancellationToken cancellationToken)
        {
            await Master.GetResponseAsync(SubjectName, Request, cancellationToken);
        }
        protected virtual void Subscribe()
        {

        }
        protected virtual void Unsubscribe()
        {

        }
        /// <summary>
        /// The hook runs before the request goes out, and IsActive keeps its previous value if
        /// GetResponseAsync throws.
        /// </summary>
        public virtual async Task<This> StartAsync(CancellationToken cancellationToken)
        {
            Request.Subscribe = true;
            Request.LoadInitialData = false;
            Subscribe();
            await GetResponseAsync(cancellationToken);
            IsActive = true;
            return (This) this;
        }

        public virtual async Task<This> StopAsync(CancellationToken cancellationToken)
        {
            Request.Subscribe = false;
            Request.LoadInitialData = false;
            Unsubscribe();
            await GetResponseAsync(cancellationToken);
            IsActive = false;
            return (This)this;
        }

        /// <summary>
        /// Only an active subscription sends a stop request, and any exception from StopAsync is
        /// swallowed so that disposal still completes.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (!IsActive) return;
            
            try
            {
                await StopAsync(default);
            }
            catch(Exception){ }
            GC.SuppressFinalize(this);
        }
    }



    /// <summary>
    /// Forwards each constructor to the three-parameter base, with MessageBusSubscriptionRequest as
    /// the request type.
    /// </summary>
    public class MessageBusSubscriptionEnumerable<TResult, This> : MessageBusSubscriptionEnumerable<MessageBusSubscriptionRequest, TResult, This>
        where This : MessageBusSubscriptionEnumerable<TResult, This>
    {
        public MessageBusSubscriptionEnumerable(IMessageBusTopicMaster restMaster, string subject, MessageBusSubscriptionRequest request = null): base(restMaster, subject, request) { }
        public MessageBusSubscriptionEnumerable(IMessageBusTopicMaster restMaster, string subject, IObservable<TResult> observable) : base(restMaster, subject, observable) { }
        public MessageBusSubscriptionEnumerable(IMessageBusTopicMaster restMaster, string subject, MessageBusSubscriptionRequest request, IObservable<TResult> observable) : base(restMaster, subject, request, observable) { }
    }

}
