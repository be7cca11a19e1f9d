/*
 * Accepts TCP connections for the message bus. ListenAsync resolves the addresses into endpoints
 * and starts one listener loop per endpoint on the thread pool, storing their combined task in
 * WorkerTask without awaiting it. Each loop binds a socket, accepts clients and starts a new TCP
 * transport for each one. Errors are logged and retried after ten seconds until cancellation.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Tasks;
using SocketExtensions = Platform.SocketExtensions;

namespace Platform.MessageBus.Tcp;

public class MessageBusTcpListener : MessageBusTransportListener
{
    private readonly ILogger Logger;

    private readonly IMessageBusFactory MessagingFactory;

    public MessageBusTcpListener(ILogger<MessageBusTcpListener> logger, IMessageBusFactory factory)
    {
        Logger = logger;
        MessagingFactory = factory;
    }

    public override async Task ListenAsync(IMessageBus messageBus, String[] addresses, Double? cost, CancellationToken cancellationToken)
    {
        var endpoints = await addresses.ToIPEndPointsAsync("tcp", 6000, cancellationToken);

        // ToList starts every loop right away; WorkerTask completes only when all loops end, and a
        // loop ends only through cancellation.
        WorkerTask = Task.WhenAll(endpoints.Select(e => Task.Run(() => RunListenerAsync(messageBus, e, cost, cancellationToken))).ToList());
    }

    private void TryCancelListener(Socket socket)
    {
        try
        {
            // Called from the cancellation callback; errors while disposing are swallowed so the
            // callback itself never throws.
            socket.Dispose();
        }
        catch
        {
            // ignored
        }
    }

    private async Task RunListenerAsync(IMessageBus messageBus, IPEndPoint endpoint, Double? cost, CancellationToken cancellationToken)
    {
        LoggerContext.Set("ListenEndpoint", endpoint);

        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A fresh socket is made on each outer pass and disposed when the pass ends, so a
                // failed bind or listen is retried on a new socket.
                using var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                void CancelListenerCallback()
                {
                    TryCancelListener(socket);
                }

                using (cancellationToken.Register(CancelListenerCallback))
                {
                    socket.Bind(endpoint);

                    socket.Listen(10);

                    Logger.Information("Started listening on TCP");

                    while (true)
                    {
                        try
                        {
                            var client = await socket.AcceptAsync(cancellationToken);
                            
                            SocketExtensions.SetKeepAlive(client, true, 30000, 10000);
                            
                            Logger.Information($"Accepted connection on TCP {client.RemoteEndPoint}");

                            // Start is not awaited, so each client runs on its own transport while
                            // this loop returns to accepting.
                            MessagingFactory.CreateTransport<MessageBusTcpTransport>()
                                .Start(messageBus, client, cost, cancellationToken);
                        }
                        catch (Exception exception)
                        {
                            // Turns an error caused by cancellation into
                            // OperationCanceledException, which ends the loop instead of being
                            // logged.
                            cancellationToken.ThrowIfCancellationRequested();

                            Logger.Error(exception, "Failed listening on TCP");

                            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Logger.Error(exception, "Failed listening on TCP");

                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
        }
    }
}
