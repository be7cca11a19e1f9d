/*
 * Adapts a WebAssemblyHostBuilder to the generic IHostBuilder shape. Configuration, service and
 * logging calls are passed straight to the wrapped builder and run at once, while container
 * delegates are stored and run only when the service provider is built. The class registers itself
 * as the container factory, so it can swap in its own configuration and run the stored delegates
 * before the provider is made. Build then wraps the WebAssembly host together with that same
 * configuration.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Hosting.Configuration;

namespace Platform.Hosting
{
	/// <inheritdoc />
	/// <summary>
	/// Provides convenience methods for creating instances of <see cref="IBlazorHost"/> with pre-configured defaults.
	/// </summary>
	internal class PlatformBlazorHostBuilder : IBlazorHostBuilder, IHostBuilder, IServiceProviderFactory<IServiceCollection>
	{
		/// <summary>
		/// Shares the Properties dictionary and holds the configuration returned by UseVariables,
		/// which is passed to every delegate and registered as IConfiguration.
		/// </summary>
		private readonly HostBuilderContext HostBuilderContext;
		private System.Func<System.IServiceProvider> _createServiceProviderFunc;

		/// <summary>
		/// ConfigureContainer delegates, run on the container builder when the provider is made.
		/// </summary>
		private readonly List<System.Action<object>> ContainerActions = new();

		/// <summary>
		/// The wrapped WebAssembly host builder.
		/// </summary>
		public WebAssemblyHostBuilder WebAssemblyHostBuilder { get; }

		/// <inheritdoc />
		public IDictionary<object, object> Properties { get; } =
			new Dictionary<object, object>();

		/// <summary>
		/// Constructs <see cref="PlatformBlazorHostBuilder"/>.
		/// </summary>
		/// <param name="hostBuilder">The WebAssembly host builder to wrap.</param>
		public PlatformBlazorHostBuilder(WebAssemblyHostBuilder hostBuilder)
		{
			// The wrapped builder must be set first, because the next lines read its
			// Configuration.
			WebAssemblyHostBuilder = hostBuilder;

			HostBuilderContext = new HostBuilderContext(Properties);
			HostBuilderContext.Configuration = WebAssemblyHostBuilder.Configuration.UseVariables();

			// Makes the WebAssembly builder call this class's CreateBuilder and
			// CreateServiceProvider when it builds, unless UseServiceProviderFactory replaces the
			// factory later.
			WebAssemblyHostBuilder.ConfigureContainer(this);
		}

		/// <inheritdoc />
		public IBlazorHost Build()
		{
			// The service provider, and so the stored container delegates, is created during this
			// call.
			var host = WebAssemblyHostBuilder.Build();
			return new PlatformBlazorHost(host, HostBuilderContext.Configuration);
		}

		/// <inheritdoc />
		public WebAssemblyHostConfiguration Configuration => WebAssemblyHostBuilder.Configuration;

		/// <inheritdoc />
		public RootComponentMappingCollection RootComponents => WebAssemblyHostBuilder.RootComponents;

		/// <inheritdoc />
		public IServiceCollection Services => WebAssemblyHostBuilder.Services;

		/// <inheritdoc />
		public IWebAssemblyHostEnvironment HostEnvironment => WebAssemblyHostBuilder.HostEnvironment;

		/// <inheritdoc />
		public ILoggingBuilder Logging => WebAssemblyHostBuilder.Logging;

		/// <inheritdoc />
		public IHostBuilder ConfigureAppConfiguration(System.Action<HostBuilderContext, IConfigurationBuilder> configureDelegate)
		{
			// Runs immediately, so it only affects settings that are read after this call.
			configureDelegate(HostBuilderContext, WebAssemblyHostBuilder.Configuration);
			return this;
		}

		/// <inheritdoc />
		public IHostBuilder ConfigureHostConfiguration(System.Action<IConfigurationBuilder> configureDelegate)
		{
			configureDelegate(WebAssemblyHostBuilder.Configuration);
			return this;
		}

		/// <inheritdoc />
		public IHostBuilder ConfigureServices(System.Action<HostBuilderContext, IServiceCollection> configureDelegate)
		{
			configureDelegate(HostBuilderContext, WebAssemblyHostBuilder.Services);
			return this;
		}

		/// <inheritdoc />
		public IHostBuilder ConfigureContainer<TContainerBuilder>(System.Action<HostBuilderContext, TContainerBuilder> configureDelegate)
		{
			// The container is cast when the action runs, so a TContainerBuilder that does not
			// match the factory's builder throws InvalidCastException at build time.
			ContainerActions.Add(container => configureDelegate(HostBuilderContext, (TContainerBuilder)container));
			return this;
		}

		/// <inheritdoc />
		public IHostBuilder UseServiceProviderFactory<TContainerBuilder>(IServiceProviderFactory<TContainerBuilder> factory) where TContainerBuilder : notnull
		{
			// Replaces this class as the factory. The list is enumerated when the container is
			// built, so delegates added after this call still run.
			WebAssemblyHostBuilder.ConfigureContainer(factory, container =>
			{
				foreach (var action in ContainerActions)
				{
					action(container);
				}
			});
			return this;
		}

		/// <inheritdoc />
		public IHostBuilder UseServiceProviderFactory<TContainerBuilder>(System.Func<HostBuilderContext, IServiceProviderFactory<TContainerBuilder>> factory) where TContainerBuilder : notnull
		{
			// The factory delegate is called right away with the current context, not deferred to
			// build time.
			return UseServiceProviderFactory(factory(HostBuilderContext));
		}

		/// <inheritdoc />
		IServiceCollection IServiceProviderFactory<IServiceCollection>.CreateBuilder(IServiceCollection services)
		{
			return services;
		}

		/// <inheritdoc />
		System.IServiceProvider IServiceProviderFactory<IServiceCollection>.CreateServiceProvider(IServiceCollection containerBuilder)
		{
			// Replace removes the first existing IConfiguration registration and adds this one, so
			// resolving IConfiguration gives the variable-enabled configuration.
			var descriptor = new ServiceDescriptor(typeof(IConfiguration),
				HostBuilderContext.Configuration);
			containerBuilder.Replace(descriptor);
			foreach (var action in ContainerActions)
			{
				action(containerBuilder);
			}

			// Scope validation is turned on only when the environment is Development.
			return containerBuilder.BuildServiceProvider(WebAssemblyHostBuilder.HostEnvironment.IsDevelopment());
		}
	}
}
