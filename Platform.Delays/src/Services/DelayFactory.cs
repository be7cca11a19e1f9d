/*
 * Implements the factory as a singleton that builds a new algorithm on each call. Settings are
 * chosen in this order: the argument, then the current value of a registered options monitor, then
 * a default settings object. The extra parameterless overloads resolve the algorithm from the
 * container instead.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.Delays.Options;
using Platform.DependencyInjection;

namespace Platform.Delays.Services
{
	[Singleton(typeof(IDelayFactory))]
	internal class DelayFactory : IDelayFactory
	{
		/// <summary>
		/// Every lookup goes through this provider at call time, so each new algorithm receives the
		/// options value current at that moment.
		/// </summary>
		private readonly IServiceProvider ServiceProvider;

		public DelayFactory(IServiceProvider serviceProvider)
		{
			ServiceProvider = serviceProvider;
		}

		public IDelayAlgorithm CreateExponentialBackoffDelayAlgorithm(ExponentialBackoffDelaySettings? settings = null)
		{
			// GetRequiredService throws when no IRandomService is registered, while GetService
			// below returns null and falls through to defaults.
			IRandomService randomService = ServiceProvider.GetRequiredService<IRandomService>();
			settings = settings ?? ServiceProvider.GetService<IOptionsMonitor<ExponentialBackoffDelaySettings>>()?.CurrentValue ?? new ExponentialBackoffDelaySettings();

			return new ExponentialBackoffDelayAlgorithm(randomService, settings);
		}

		public IDelayAlgorithm CreateExponentialDelayAlgorithm(ExponentialDelaySettings? settings = null)
		{
			settings = settings ?? ServiceProvider.GetService<IOptionsMonitor<ExponentialDelaySettings>>()?.CurrentValue ?? new ExponentialDelaySettings();

			return new ExponentialDelayAlgorithm(settings);
		}

		/// <summary>
		/// This overload is not on the interface. A no-argument call made on the concrete type
		/// binds here rather than to the optional-parameter overload, and it throws if the type is
		/// not registered.
		/// </summary>
		public IDelayAlgorithm CreateFixedDelayAlgorithm()
		{
			FixedDelayAlgorithm delayAlgorithm = ServiceProvider.GetRequiredService<FixedDelayAlgorithm>();
			return delayAlgorithm;
		}

		public IDelayAlgorithm CreateFixedDelayAlgorithm(FixedDelaySettings? settings = null)
		{
			settings = settings ?? ServiceProvider.GetService<IOptionsMonitor<FixedDelaySettings>>()?.CurrentValue ?? new FixedDelaySettings();

			return new FixedDelayAlgorithm(settings);
		}

		/// <summary>
		/// As with the fixed overload, a no-argument call on the concrete class binds here and
		/// resolves the algorithm from the container.
		/// </summary>
		public IDelayAlgorithm CreateLineairDelayAlgorithm()
		{
			LineairDelayAlgorithm delayAlgorithm = ServiceProvider.GetRequiredService<LineairDelayAlgorithm>();
			return delayAlgorithm;
		}

		public IDelayAlgorithm CreateLineairDelayAlgorithm(LineairDelaySettings? settings = null)
		{
			settings = settings ?? ServiceProvider.GetService<IOptionsMonitor<LineairDelaySettings>>()?.CurrentValue ?? new LineairDelaySettings();

			return new LineairDelayAlgorithm(settings);
		}
	}
}
