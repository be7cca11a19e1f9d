/*
 * Accepts WebSocket connections on path prefixes and bridges each one to a message bus through a
 * new transport. ListenAsync stores the bus, token, cost and prefixes, then registers with the
 * middleware. The middleware then calls InvokeAsync for each request, and WaitUntilFinishedAsync
 * unregisters once the token is cancelled. ListenAsync must run first, because InvokeAsync
 * declines every request while no prefixes are set.
 */
namespace Platform.MessageBus.Asp
{
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Extensions;
    using Microsoft.Extensions.Logging;
    using Platform.Logging;
    using Platform.MessageBus.Ws;

    public class MessageBusWsMiddleWareListener : IMessageBusListener
    {
        private readonly ILogger Logger;
        private readonly IMessageBusFactory MessagingFactory;
        private IMessageBus MessageBus;
        private CancellationToken CancellationToken;
        private string[] Addresses;
        private double? Cost;

        public MessageBusWsMiddleWareListener(ILogger<MessageBusWsMiddleWare> logger, IMessageBusFactory factory)
        {
            this.Logger = logger;
            this.MessagingFactory = factory;
        }

        public Task ListenAsync(IMessageBus bus, string[] addresses, double? cost, CancellationToken cancellationToken)
        {
            // Only addresses beginning with "/" are used as path prefixes. The rest are dropped,
            // and if none remain the listener never registers or stores state.
            addresses = addresses?.Where(a => a.StartsWith("/")).ToArray();
            if (addresses == null || addresses.Length == 0)
            {
                return Task.CompletedTask;
            }
            this.CancellationToken = cancellationToken;
            this.MessageBus = bus;
            this.Addresses = addresses;
            this.Cost = cost;
            foreach (var a in addresses)
            {
                // Sets the endpoint in the logging context so that each start message is tagged
                // with its address.
                LoggerContext.Set("ListenEndpoint", a);
                this.Logger.Information("Started listening on WS");
            }
            MessageBusWsMiddleWare.AddListener(this);
            return Task.CompletedTask;
        }

        public async Task WaitUntilFinishedAsync()
        {
            // Waits until the token is cancelled; cancellation throws, and RemoveListener runs
            // whether or not the delay is cancelled.
            try
            {
                await Task.Delay(Timeout.Infinite, this.CancellationToken);
            }
            finally
            {
                MessageBusWsMiddleWare.RemoveListener(this);
            }
        }

        public async Task<bool> InvokeAsync(HttpContext context)
        {
            if (this.Addresses == null)
            {
                return false;
            }
            
            var path = context.Request.Path.ToString();
            // Prefix match that ignores case: the address "/bus" claims "/Bus/x" and also "/busy".
            if (!this.Addresses.Any(a => path.StartsWith(a, System.StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            if (!context.WebSockets.IsWebSocketRequest)
            {
                // A matching plain HTTP request is answered with 400 and claimed, so no later
                // listener or middleware sees it.
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return true;
            }

            var socket = await context.WebSockets.AcceptWebSocketAsync();
            var transport = this.MessagingFactory.CreateTransport<MessageBusWsTransport>();
            transport.Start(this.MessageBus, socket, this.Cost, this.CancellationToken);
            this.Logger.Information($"Accepted incoming connection WS from {context.Connection.RemoteIpAddress}:{context.Connection.RemotePort} to {context.Request.GetDisplayUrl()}");

            // Holds the request open for the connection's lifetime; the transport runs on the
            // listener's token.
            await transport.WaitUntilFinishedAsync();
            this.Logger.Information($"Lost incoming connection WS from {context.Connection.RemoteIpAddress}:{context.Connection.RemotePort} to {context.Request.GetDisplayUrl()}");
            return true;
        }
    }
}
