/*
 * Opens an outgoing WebSocket connection when the address starts with a WebSocket or HTTP scheme,
 * and yields null for any other address. A matching address is connected with a ClientWebSocket.
 * The socket then belongs to a new transport from the factory, which starts it as a client under
 * the given name.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.MessageBus.Ws
{
    public class MessageBusWsConnector : MessageBusTransportConnector
    {
        private readonly ILogger Logger;
        private readonly IMessageBusFactory MessagingFactory;

        public MessageBusWsConnector(ILogger<MessageBusWsConnector> logger, IMessageBusConverter converter, IMessageBusFactory messagingFactory) 
        {
            Logger = logger;
            MessagingFactory = messagingFactory;
        }

        public override async Task<IMessageBusTransport?> ConnectAsync(IMessageBus messageBus, string address, string name, double? cost, CancellationToken cancellationToken)
        {
            string[] protocolPrefixes = new []{ "ws://", "wss://", "http://", "https://" };
            bool isWsEndpoint = protocolPrefixes.Any((p) => address.StartsWith(p, StringComparison.InvariantCultureIgnoreCase));
            if(!isWsEndpoint) return null;

            ClientWebSocket connection = new();
            LoggerContext.Set("RemoteEndpoint", address);
            LoggerContext.Set("Client", name);
            try
            {
                Logger.Trace("Connecting outgoing WS");
                UriBuilder uriBuilder = new(address);
                // An http address becomes ws and an https address becomes wss, keeping host and
                // path, because ClientWebSocket connects to ws and wss URIs.
                if (uriBuilder.Scheme == Uri.UriSchemeHttp) uriBuilder.Scheme = "ws";
                else if (uriBuilder.Scheme == Uri.UriSchemeHttps) uriBuilder.Scheme = "wss";
                await connection.ConnectAsync(uriBuilder.Uri, cancellationToken);   
            } catch(Exception)
            {
                // A failed or cancelled connect disposes the socket and passes the original
                // exception on, unlike the TCP connector, which collects errors per endpoint.
                connection.Dispose();
                throw;
            }
            Logger.Information("Connected outgoing WS");
            MessageBusWsTransport transport = MessagingFactory.CreateTransport<MessageBusWsTransport>();
            transport.Start(messageBus, connection, name, cost, cancellationToken);
            return transport;
        }
    }
}
