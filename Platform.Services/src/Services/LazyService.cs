/*
 * A Lazy wrapper that resolves TService from the provider only on the first read of Value; the
 * Lazy(Func) constructor makes that resolution thread-safe and one-time.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.Services
{
	[Singleton(typeof(Lazy<>))]
	public class LazyService<TService> : Lazy<TService>, ILazyService<TService>
	{
		public LazyService(IServiceProvider provider) : base(provider.GetRequiredService<TService>)
		{
		}

		TService ILazyService<TService>.Value
			=> Value;
	}
}
