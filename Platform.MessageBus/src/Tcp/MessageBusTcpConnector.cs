/*
 * Opens an outgoing TCP connection for a message bus. ConnectAsync resolves the address to
 * endpoints and tries them in order. It hands the first socket that connects to a new transport
 * from the factory, which starts it as a client under the given name. The errors from endpoints
 * that failed are collected and are only thrown if none of them connects.
 */
using Microsoft.Extensions.Logging;
using Platform.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Tcp
{
    public class MessageBusTcpConnector : MessageBusTransportConnector
    {
        private readonly ILogger Logger;
        private readonly IMessageBusFactory MessagingFactory;

        public MessageBusTcpConnector(ILogger<MessageBusTcpConnector> logger, IMessageBusConverter converter, IMessageBusFactory messagingFactory)
        {
            Logger = logger;
            MessagingFactory = messagingFactory;
        }

        public override async Task<IMessageBusTransport?> ConnectAsync(IMessageBus messageBus, string address, string name, double? cost, CancellationToken cancellationToken)
        {
            List<Exception> errors = new List<Exception>();
            // The fixed arguments are passed on as they stand, and each endpoint this returns is
            // tried in turn below.
            IPEndPoint[] addresses = await IPEndPointExtensions.ToIPEndPointsAsync(new[] { address, }, "tcp", 6000, cancellationToken);
            LoggerContext.Set("Client", name);
            foreach (var remote in addresses)
            {
                Socket connection = new Socket(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                connection.SetKeepAlive(true, 30000, 10000);
                LoggerContext.Set("RemoteEndpoint", remote);
                try
                {
                    using (LoggerSection section = new(Logger, LogLevel.Trace, "ConnectTcp"))
                    {
                        await connection.ConnectAsync(remote, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    connection.Dispose();
                    // A cancelled connect stops the whole attempt with OperationCanceledException
                    // instead of moving on to the next endpoint.
                    cancellationToken.ThrowIfCancellationRequested();
                    errors.Add(ex);
                    continue;
                }
                Logger.Information("Connected outgoing TCP");
                MessageBusTcpTransport transport = MessagingFactory.CreateTransport<MessageBusTcpTransport>();
                // From here the transport owns the socket, so this path does not dispose it.
                transport.Start(messageBus, connection, name, cost, cancellationToken);
                return transport;
            }
            // Reached when every endpoint failed, or with an empty error list when the address
            // resolved to no endpoints.
            throw new AggregateException("Connecting outgoing TCP failed", errors);
        }
    }
}
