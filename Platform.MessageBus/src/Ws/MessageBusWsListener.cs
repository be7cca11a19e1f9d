/*
 * Accepts incoming WebSocket connections for a message bus. ListenAsync keeps the addresses that
 * start with a WebSocket or HTTP prefix. If at least one is left, it starts RunListenerAsync in
 * the background as WorkerTask. That loop takes requests from an HttpListener, upgrades the
 * WebSocket ones and gives each socket to a new transport. Cancelling the token stops the listener
 * through TryCancelListener, which ends the pending wait and lets the loop exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.MessageBus.Ws
{
    public class MessageBusWsListener : MessageBusTransportListener
    {
        private readonly ILogger Logger;
        private readonly IMessageBusFactory MessagingFactory;

        public MessageBusWsListener(ILogger<MessageBusWsListener> logger, IMessageBusFactory factory) 
        {
            Logger = logger;
            MessagingFactory = factory;
        }

        public override Task ListenAsync(IMessageBus messageBus, string[] addresses, double? cost, CancellationToken cancellationToken)
        {
            string[] prefixes = new []{ "ws://", "wss://", "http://", "https://" };
            // Unlike the connector, this prefix test is case-sensitive, so an address with an
            // uppercase scheme is skipped.
            IEnumerable<string> endpoints = addresses.Where((a) => prefixes.Any((p) => a.StartsWith(p)));
            if(endpoints.Any())
            {
                // Returns before the listener has started, so an error in starting it only
                // surfaces when WorkerTask is awaited.
                WorkerTask = Task.Run(() => RunListenerAsync(messageBus, endpoints.ToArray(), cost, cancellationToken));
            }
            return Task.CompletedTask;
        }

        private void TryCancelListener(HttpListener listener)
        {
            // Each call has its own guard, so one that throws because the listener is already
            // stopped or closed does not skip the rest.
            try { listener.Stop(); } catch {}
            try { listener.Close(); } catch {}
            try { listener.Abort(); } catch {}
        }

        private async Task RunListenerAsync(IMessageBus messageBus, string[] endpoints, double? cost, CancellationToken cancellationToken)
        {
            using HttpListener listener = new HttpListener();
            using CancellationTokenRegistration registration = cancellationToken.Register(() => TryCancelListener(listener));
            listener.Prefixes.AddRange(endpoints.Select((e) => e.StartsWith("wss://") ? "https://" + e.Substring(6) : e.StartsWith("ws://") ? "http://" + e.Substring(5) : e).ToArray());
            listener.Start();
            Logger.Information("Listening for incoming WebSocket connections.");
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    if (!context.Request.IsWebSocketRequest)
                    {
                        // Plain HTTP requests are refused with status 400, and the loop goes back
                        // to waiting.
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                        continue;
                    }
                    HttpListenerWebSocketContext webSocketContext = await context.AcceptWebSocketAsync(null);
                    WebSocket webSocket = webSocketContext.WebSocket;
                    Logger.Information("Accepted incoming WebSocket connection.");
                    MessageBusWsTransport transport = MessagingFactory.CreateTransport<MessageBusWsTransport>();
                    // The loop does not wait on the transport; it hands the socket over under the
                    // name Server and returns to GetContextAsync.
                    transport.Start(messageBus, webSocket, "Server", cost, cancellationToken);
                } catch(Exception exception)
                {
                    // A failure on one request is caught so the listener keeps running;
                    // cancellation and disposal after a stop are expected and not logged.
                    if (exception is not TaskCanceledException and not ObjectDisposedException)
                    {
                        Logger.LogError(exception, "Unexpected Error Listening for incoming WebSocket connections");
                    }
                }
            }
            Logger.Information("Stopped listening for incoming WebSocket connections.");
        }
    }
}
