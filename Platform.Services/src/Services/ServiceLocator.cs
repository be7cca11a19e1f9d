/*
 * Keeps a process-wide service provider and queues callbacks registered before it exists;
 * assigning the provider fires and clears that queue once.
 */
using System;

namespace Platform.Services
{
	public class ServiceLocator
	{
		private static readonly object _Lock = new object();
		private static IServiceProvider _Provider;
		private static EventHandler      _Registrations;

		public static IServiceProvider Provider
		{
			get => _Provider;
			set => SetServiceProvider(value);
		}

		private static void SetServiceProvider(IServiceProvider provider)
		{
			EventHandler registrations;
			lock (_Lock)
			{
				// The queue is detached under the lock but invoked outside it, so each handler
				// runs once without blocking other threads.
				registrations  = _Registrations;
				_Provider      = provider;
				_Registrations = null;
			}

			if (registrations != null) { registrations(null, EventArgs.Empty); }
		}

		public static void RegisterOnInitialized(Action handler)
		{
			lock (_Lock)
			{
				// After a provider is set, new handlers run immediately; setting it back to null
				// resumes queuing.
				if (_Provider != null)
				{
					handler();
					return;
				}

				_Registrations += (s, e) => handler();
			}
		}
	}
}
