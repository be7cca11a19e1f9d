/*
 * Middleware that forwards traffic between the client side and the server side of the bus, for
 * connections that have Routing settings. Transports with null Routing are left alone. On connect,
 * it passes on the registrations learned from routed transports of the other side. On disconnect,
 * it tells the other side to drop the names learned from the leaving transport. Incoming messages
 * on a routed transport are copied to other-side transports whose routing and CanSendMessage allow
 * the topic.
 */
namespace Platform.MessageBus.MiddleWare
{
  using System;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using Abstract;
  using Extensions;
  using Implementation;
  using Logging;
  using Microsoft.Extensions.Logging;
  using Models;

  /// <summary>
  /// This filter is response of sending startup registration of all subscribed topics
  /// when there is filtering.
  /// </summary>
  public class RoutingFilter : MessageBusFilter
  {
    #region Constructors

    public RoutingFilter(IMessageBus messageBus, ILogger<RegistrationFilter> logger)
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
    /// A routed transport gets one Register command holding the remote registrations of every
    /// routed transport on the opposite side (IsClient differs). True is returned whether or not
    /// anything was sent.
    /// </summary>
    public override async Task<bool> ProcessTransportConnectedAsync(IMessageBusTransport transport, CancellationToken cancellationToken)
    {
      if (transport.Routing == null)
      {
        return true;
      }
      var value = new RegistrationMessage { Registrations = this.MessageBus
                                                               .GetTransports(t => t.IsClient != transport.IsClient && t.Routing != null)
                                                               .SelectMany(t => t.GetRemoteRegistrations(null))
                                                               .ToArray() };
      foreach (var r in value.Registrations)
      {
        this.Logger.Information($"Send on {transport.Name} {r}");
      }
      var request = Message.CreateCommand(this.MessageBus.LocalName, null, Topic, RegisterSubject, value);
      await this.MessageBus.SendMessageAsync(new[] { transport }, request, cancellationToken);
      return true;
    }

    public override async Task ProcessTransportDisconnectingAsync(IMessageBusTransport transport, CancellationToken cancellationToken)
    {
      if (transport.Routing == null)
      {
        return;
      }
      // The targets are all other-side transports, routed or not, while the connect path only
      // draws from routed ones.
      var transports = this.MessageBus.GetTransports(t => t.IsClient != transport.IsClient);
      var names = transport.GetRemoteRegistrations(null).Select(t => t.Name).ToArray();
      var value = new UnregisterMessage { Names = names };
      foreach (var name in value.Names)
      {
        this.Logger.Information($"Send Unregister {name} to {(transport.IsClient ? "Incoming Connections" : "Outgoing Connections")}");
      }
      var request = Message.CreateCommand(this.MessageBus.LocalName, null, Topic, UnregisterSubject, value);
      await this.MessageBus.SendMessageAsync(transports, request, cancellationToken);
    }

    public override async Task<bool> ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
    {
      // A message from a transport without Routing is not touched, and false is returned.
      var routing = message.Transport.Routing;
      if (routing == null)
      {
        return false;
      }
      IMessageBusTransport[] transports;
      // Register and Unregister commands are relayed without topic checks to routed transports on
      // the other side, so registrations spread across the routed hop.
      if (message.Is(Topic, RegisterSubject, MessageType.Command) || message.Is(Topic, UnregisterSubject, MessageType.Command))
      {
        transports = this.MessageBus.GetTransports(t => t.IsClient != message.Transport.IsClient && t.Routing != null);
      }
      else if (!this.CanAcceptRoute(routing, message.MessageHeader))
      {
        return false;
      }
      else
      {
        // Other messages must first pass CanAcceptRoute for the arriving transport. They then go
        // to other-side transports that can send the header and whose own routing passes
        // AllowRoute. AllowRoute is false for transports without Routing.
        transports = this.MessageBus.GetTransports(t =>
          t.IsClient != message.Transport.IsClient 
          && t.CanSendMessage(message.MessageHeader)
          && this.AllowRoute(t.Routing, message.MessageHeader));
      }
      if (transports.Length > 0)
      {
        // Only the first EncodedSize bytes of Encoded are copied into a new array of exactly that
        // length, and that array is what gets sent.
        var encodedSize = message.EncodedSize;
        var encoded = new byte[encodedSize];
        Buffer.BlockCopy(message.Encoded, 0, encoded, 0, encodedSize);
        await this.MessageBus.SendMessageAsync(transports, encoded, cancellationToken);
      }
      // Returns true unless UseLocally is set, even when no transport qualified. A message
      // rejected by CanAcceptRoute returned false above.
      return !routing.UseLocally;
    }
    
    /// <summary>
    /// Requests and commands are matched against the arriving connection's IncomingTopics, and
    /// other types against its OutgoingTopics, using IsLike on each pattern. A null list accepts
    /// every topic, while an empty list accepts none.
    /// </summary>
    private bool CanAcceptRoute(MessageBusOptionsRouting routing, MessageHeader header)
    {
      string[] topics;
      if (header.Type == MessageType.Request || header.Type == MessageType.Command)
      {
        topics = routing.IncomingTopics;
      }
      else
      {
        topics = routing.OutgoingTopics;
      }
      if (topics == null)
      {
        return true;
      }
      return topics.Any(t => t.IsLike(header.Topic));
    }

    /// <summary>
    /// This is the outbound counterpart of CanAcceptRoute. Requests and commands need a match in
    /// OutgoingTopics, and other types in IncomingTopics. Null Routing blocks the route, while a
    /// null list allows every topic.
    /// </summary>
    private bool AllowRoute(MessageBusOptionsRouting routing, MessageHeader header)
    {
      if (routing == null)
      {
        return false;
      }
      string[] topics;
      if (header.Type == MessageType.Request || header.Type == MessageType.Command)
      {
        topics = routing.OutgoingTopics;
      }
      else
      {
        topics = routing.IncomingTopics;
      }
      if (topics == null)
      {
        return true;
      }
      return topics.Any(t => t.IsLike(header.Topic));
    }
  }
}
