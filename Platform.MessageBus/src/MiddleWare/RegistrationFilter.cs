/*
 * Middleware that keeps peers informed of which topics this node can receive. It sends a
 * Connection/Register command built from GetRegistrationInfo in three cases. When a transport
 * connects, it goes to that transport. When supported topics change, it goes to every transport.
 * When subscriptions change, it goes to transports whose configured outgoing topics contain a
 * changed topic. Incoming Register and Unregister commands update the remote registrations of the
 * transport they arrived on.
 */
namespace Platform.MessageBus.MiddleWare
{
  using System;
  using System.Linq;
  using System.Reactive;
  using System.Reactive.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using Abstract;
  using Logging;
  using Microsoft.Extensions.Logging;
  using Models;

  using Implementation;

  /// <summary>
  /// This filter is response of sending startup registration of all subscribed topics.
  /// </summary>
  public class RegistrationFilter : MessageBusFilter
  {
    #region Constructors

    public RegistrationFilter(IMessageBus messageBus, ILogger<RegistrationFilter> logger)
      : base(messageBus)
    {
      this.Logger = logger;
    }

    #endregion

    private const string Topic = "Connection";
    private const string RegisterSubject = "Register";
    private const string UnregisterSubject = "Unregister";
    private readonly ILogger Logger;

    /// <summary>
    /// After the base start, both change streams pass through LazyThrottle with a two-second
    /// window, and their subscriptions are handed to AddDisposable. One round of registration is
    /// then sent straight away for the topics already known.
    /// </summary>
    protected override async Task OnStartAsync(CancellationToken cancellationToken)
    {
      await base.OnStartAsync(cancellationToken);
      this.AddDisposable(
      this.MessageBus.SubscriptionsChange
      .LazyThrottle(TimeSpan.FromSeconds(2))
      .Subscribe(r => this.ProcessSubscriptionsChanged(r, cancellationToken)));
      this.AddDisposable(this.MessageBus.SupportedTopicsChange
      .LazyThrottle(TimeSpan.FromSeconds(2))
      .Subscribe(r => this.ProcessTopicsChanged(cancellationToken)));
      this.ProcessTopicsChanged(cancellationToken);
    }

    /// <summary>
    /// The work is started with Task.Run and not awaited, so the subscriber returns at once. Only
    /// the topic names of the changed subscriptions are used. A transport is chosen when its
    /// ConfiguredOutgoingTopics share at least one exact name with them, and each chosen transport
    /// is sent its full registration list, one after another.
    /// </summary>
    private void ProcessSubscriptionsChanged(System.Collections.Generic.IList<Models.SubscriptionInfo> info, CancellationToken cancellationToken)
    {
      Task.Run(async () =>
      {
        var topics = info.Select(s => s.TopicName).Distinct().ToArray();
        var transports =
          this.MessageBus.GetTransports(t => t.ConfiguredOutgoingTopics.Intersect(topics).Any());
        foreach (var transport in transports)
        {
          await this.SendRegistrationAsync(
            transport,
            cancellationToken);
        }
      });
    }

    /// <summary>
    /// Sends the full registration to every transport returned by GetTransports(null), in turn, on
    /// a task that is not awaited.
    /// </summary>
    private void ProcessTopicsChanged(
      CancellationToken cancellationToken)
    {
      Task.Run(async () =>
      {
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
          foreach (var transport in this.MessageBus.GetTransports(null))
          {
            await this.SendRegistrationAsync(
              transport,
              cancellationToken);
          }
        }
      });
    }

    /// <summary>
    /// Handles Register and Unregister commands on the Connection topic. It returns false for every
    /// message, these included.
    /// </summary>
    public override Task<bool> ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
    {
      if (message.Is(Topic, RegisterSubject, MessageType.Command))
      {
        this.ProcessRegistrationCommand(message);
      }
      if (message.Is(Topic, UnregisterSubject, MessageType.Command))
      {
        this.ProcessUnregisterCommand(message);
      }
      return Task.FromResult(false);
    }

    /// <summary>
    /// Logs each received registration, then hands the whole list to the transport it arrived on.
    /// </summary>
    private void ProcessRegistrationCommand(IncomingMessage message)
    {
      var transport = message.Transport;
      var content = this.MessageBus.GetContent<RegistrationMessage>(message);
      foreach (var r in content.Registrations)
      {
        this.Logger.Information($"Received on {transport.Name} {r}");
      }
      transport.UpdateRemoteRegistration(content.Registrations);
    }

    /// <summary>
    /// Logs each name, then removes those names from the arriving transport's remote registrations.
    /// </summary>
    private void ProcessUnregisterCommand(IncomingMessage message)
    {
      var transport = message.Transport;
      var content = this.MessageBus.GetContent<UnregisterMessage>(message);
      foreach (var name in content.Names)
      {
        this.Logger.Information($"Received Unregister on {transport.Name} for {name}");
      }
      transport.RemoveRemoteRegistration(content.Names);
    }

    /// <summary>
    /// The registration is awaited before true is returned, so the send finishes within connection
    /// handling.
    /// </summary>
    public override async Task<bool> ProcessTransportConnectedAsync(IMessageBusTransport transport, CancellationToken cancellationToken)
    {
      await this.SendRegistrationAsync(transport, cancellationToken);
      return true;
    }

    /// <summary>
    /// The registration set is computed per transport by GetRegistrationInfo. The command names
    /// LocalName as sender and goes only to that transport.
    /// </summary>
    private async Task SendRegistrationAsync(IMessageBusTransport transport, CancellationToken cancellationToken)
    {
      var value = new RegistrationMessage {Registrations = this.MessageBus.GetRegistrationInfo(transport)};
      foreach (var r in value.Registrations)
      {
        this.Logger.Information($"Send on {transport.Name} {r}");
      }
      var request = Message.CreateCommand(this.MessageBus.LocalName, null, Topic, RegisterSubject, value);
      await this.MessageBus.SendMessageAsync(new[] {transport}, request, cancellationToken);
    }
  }
}
