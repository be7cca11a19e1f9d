/*
 * Middleware that offers each HTTP request to the registered WebSocket listeners in registration
 * order. It passes the request down the pipeline only if none of them claims it. Listeners
 * register through static methods, so the set is shared by every middleware instance.
 */
namespace Platform.MessageBus.Asp
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Extensions;
    using Microsoft.Extensions.Logging;
    using Platform.MessageBus.Ws;

    public class MessageBusWsMiddleWare
    {
        private readonly ILogger Logger;
        private readonly RequestDelegate _NextHandler;

        private static List<MessageBusWsMiddleWareListener> Listeners = new List<MessageBusWsMiddleWareListener>();
        private static MessageBusWsMiddleWareListener[] ActualListeners = new MessageBusWsMiddleWareListener[0];

        public MessageBusWsMiddleWare(RequestDelegate next, ILogger<MessageBusWsMiddleWare> logger)
        {
            this._NextHandler = next;
            this.Logger = logger;
        }

        public static void AddListener(MessageBusWsMiddleWareListener listener)
        {
            lock (Listeners)
            {
                Listeners.Add(listener);
                // A fresh array snapshot lets InvokeAsync iterate without locking while listeners
                // are added or removed.
                ActualListeners = Listeners.ToArray();
            }
        }

        public static void RemoveListener(MessageBusWsMiddleWareListener listener)
        {
            lock (Listeners)
            {
                Listeners.Remove(listener);
                ActualListeners = Listeners.ToArray();
            }
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Reads the snapshot that is current on entry, so a listener removed in the meantime
            // may still be offered this request.
            foreach (var l in ActualListeners)
            {
                if (await l.InvokeAsync(context))
                {
                    return;
                }
            }
            await _NextHandler(context);
        }
    }
}
