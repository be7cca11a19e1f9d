/*
 * Exposes the bus's incoming messages for one topic and subject as a typed observable. Each
 * Subscribe call filters IncomingMessages by topic and subject, decodes the content to T with
 * GetContent, and passes only OnNext on to the observer. The returned wrapper registers the topic
 * and subject with the bus when it is created. On Dispose it unregisters them and then ends the Rx
 * subscription, so bus registration follows the lifetime of each subscription.
 */
namespace Platform.MessageBus.Implementation
{
  using System;
  using System.Collections.Concurrent;
  using System.Reactive.Linq;
  using System.Reactive.Subjects;
  using Abstract;
  using Extensions;
  using Logging;
  using Microsoft.Extensions.Logging;
  using Models;

  public class MessageBusClientSubject<T> : IObservable<T>
  {
    #region Constructors

    public MessageBusClientSubject(IMessageBus messageBus, string topic, string subject)
    {
      this.Topic = topic;
      this.Subject = subject;
      this.MessageBus = messageBus;
    }

    #endregion

    private readonly string Topic;
    private readonly string Subject;
    private readonly IMessageBus MessageBus;

    public IDisposable Subscribe(IObserver<T> observer)
    {
      var subscription = this.MessageBus.IncomingMessages.Where(m => m.Is(this.Topic,this.Subject))
        .Subscribe(m =>
          {
            observer.OnNext(this.MessageBus.GetContent<T>(m));
          });
      return new MessageBusSubscriptionWrapper(this.MessageBus, this.Topic, this.Subject, subscription);
    }

    /// <summary>
    /// Works like the other overload, but first drops every message whose header From differs from
    /// the given transport name.
    /// </summary>
    public IDisposable Subscribe(MessageBusTransportName from, IObserver<T> observer)
    {
      var subscription = this.MessageBus.IncomingMessages.Where(m => m.MessageHeader.From == from).Where(m => m.Is(this.Topic,this.Subject)).Subscribe(m =>
      {
        observer.OnNext(this.MessageBus.GetContent<T>(m));
      });
      return new MessageBusSubscriptionWrapper(this.MessageBus, this.Topic, this.Subject, subscription);
    }

    private class MessageBusSubscriptionWrapper : IDisposable
    {
      #region Constructors

      /// <summary>
      /// AddSubscription runs once per wrapper, so each Subscribe call adds one registration with
      /// the bus; the Rx subscription is already live at that point.
      /// </summary>
      public MessageBusSubscriptionWrapper(IMessageBus messageBus, string topic, string subject, IDisposable source)
      {
        this.Wrapped = source;
        this.MessageBus = messageBus;
        this.Topic = topic;
        this.Subject = subject;
        this.MessageBus.AddSubscription(this.Topic, this.Subject);
      }

      #endregion

      private IDisposable Wrapped;
      private IMessageBus MessageBus;
      private readonly string Topic;
      private readonly string Subject;

      /// <summary>
      /// The bus registration is removed before the Rx subscription is disposed.
      /// </summary>
      public void Dispose()
      {
        this.MessageBus.RemoveSubscription(this.Topic, this.Subject);
        this.Wrapped.Dispose();
      }
    }
  }
}
