/*
 * Holds a process-wide service provider and a queue of callbacks that wait for it.
 * RegisterOnInitialized runs a callback at once when a provider is set and otherwise queues it.
 * Assigning Provider stores the provider, empties the queue under the lock and then runs each
 * queued callback once, in registration order.
 */
namespace Platform.Services
{
    using Microsoft.Extensions.DependencyInjection;
    using System;
    using static Platform.Extensions.DebugExtensions;

    public class ServiceLocator
    {
        private static object _Lock = new object();
        private static IServiceProvider _Provider;
        private static EventHandler _Registrations;

        public static IServiceProvider Provider
        {
            get { return _Provider; }
            set
            {
                SetServiceProvider(value);
            }
        }

        private static void SetServiceProvider(IServiceProvider provider)
        {
            EventHandler registrations;
            lock (_Lock)
            {
                registrations = _Registrations;
                _Provider = provider;
                _Registrations = null;
            }
            // The callbacks run after the lock is released, so a slow callback does not block
            // other threads. Assigning null still runs and clears the queue.
            if (registrations != null)
            {
                registrations(null, EventArgs.Empty);
            }
        }

        public static void RegisterOnInitialized(Action handler)
        {
            lock (_Lock)
            {
                if (_Provider != null)
                {
                    handler();
                    return;
                }
                _Registrations += (s, e) =>
                {
                    handler();
                };
            }
        }
    }
}
