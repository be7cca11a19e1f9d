/*
 * Wraps the injected IServiceProvider so TService instances are resolved at call time rather than
 * at construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;


namespace Platform.Services
{
	[ServiceRegistration(typeof(IServiceFactory<>))]
	public class ServiceFactory<T> : IServiceFactory<T>
	{
		private readonly IServiceProvider Provider;

		public ServiceFactory(IServiceProvider provider)
		{ 
			Provider = provider;
		}

		public IEnumerable<T> GetServices()
		{
			return Provider.GetServices<T>();
		}

		/// <summary>
		/// Returns default (null for reference types) when T is unregistered, whereas GetServices
		/// yields an empty sequence.
		/// </summary>
		public T GetService()
		{
			return Provider.GetService<T>();
		}
	}
}
