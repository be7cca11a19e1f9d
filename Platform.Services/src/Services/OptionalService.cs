/*
 * Resolves TService once at construction using GetService, so a missing registration gives a null
 * Value instead of throwing.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.Services
{
	[Singleton(typeof(IOptionalService<>))]
	internal class OptionalService<TService> : IOptionalService<TService>
		where TService : class
	{
		private readonly TService Service;

		public OptionalService(IServiceProvider provider)
		{
			Service = provider.GetService<TService>();
		}

		public TService Value
			=> Service;
	}
}
