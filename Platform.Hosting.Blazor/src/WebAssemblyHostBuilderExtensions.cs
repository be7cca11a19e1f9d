/*
 * Sets up a Blazor WebAssembly host builder by attaching a shared property dictionary to it and
 * running a list of registration delegates against each assembly that is added. UseBlazor must run
 * first. It stores the main assembly, empty arguments, default settings and the delegate list
 * under the "Properties" key, and the other methods read that key back. Each AddAssembly call
 * passes three things to every delegate registered so far: the services, a context built from
 * those properties and configuration, and the assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform;
using Platform.DependencyInjection;
using Platform.Hosting;
// ReSharper disable UnusedMember.Global
#pragma warning disable 1591

// ReSharper disable once CheckNamespace
namespace Platform.Hosting
{
	public static class WebAssemblyHostBuilderExtensions
	{
		/// <summary>
		/// Throws unless UseBlazor has attached the properties with a string dictionary under
		/// DefaultSettings. The result is the same dictionary object UseBlazor stored.
		/// </summary>
		public static Dictionary<string, string> GetDefaultOptions(this WebAssemblyHostBuilder hostBuilder, Assembly? mainAssembly = null)
		{
			if (!hostBuilder.TryGetAttachedValue("Properties", out Dictionary<object, object>? properties))
				throw new Exception("Default options can only be used after calling UseBlazor");
			if (!properties.TryGetValue("DefaultSettings", out var options))
				throw new Exception("Default options can only be used after calling UseBlazor");
			if (options is Dictionary<string, string> result)
				return result;
			throw new Exception("Default options can only be used after calling UseBlazor");
		}

		public static WebAssemblyHostBuilder UseBlazor(this WebAssemblyHostBuilder hostBuilder, Assembly mainAssembly)
		{
			var defaultOptions = new Dictionary<string, string>();
			// The properties must be attached before the UseRegistration and AddAssembly calls
			// below, since both read the Registrations list from them.
			hostBuilder.SetAttachedValue("Properties",
				new Dictionary<object, object>
				{
					{ "MainAssembly", mainAssembly },
					{ "Arguments", Array.Empty<string>() },
					{ "DefaultSettings", defaultOptions },
					{ "Registrations", new List<ServiceRegistrationDelegate>() }
				}
			);
			// These defaults are written after the dictionary is stored but before it goes to
			// configuration, so they are present when it is added as a source.
			defaultOptions["Logging:LogLevel:Default"] = LogLevel.Information.ToString();
			defaultOptions["Logging:IsEnabled"] = "true";
			defaultOptions["Logging:BackgroundQueueSize"] = "0";
			hostBuilder.Configuration.InitializePlatformBlazorConfiguration(defaultOptions);
			hostBuilder.Logging.InitializePlatformBlazorLogging(hostBuilder.Configuration);
			// The order here is the order in which the delegates run for every assembly added
			// later.
			hostBuilder
				.UseRegistration(TypeMapRegistration.AddTypeMapsInAssembly)
				.UseRegistration(ServiceRegistration.AddServicesInAssembly)
				.UseRegistration(OptionsRegistration.ConfigureOptionsInAssembly)
				.UseRegistration(ModuleRegistration.AddModulesInAssembly)
				.UseRegistration(ServiceProviderRegistration.SetServiceProvidersInAssembly);
			hostBuilder.Services.AddSingleton<IHostedService, BlazorBackgroundTask>();
			// Both assemblies are run through the five delegates just registered, in that order.
			hostBuilder.AddAssembly(typeof(IHostBuilderExtensions).Assembly);
			hostBuilder.AddAssembly(typeof(WebAssemblyHostBuilderExtensions).Assembly);
			return hostBuilder;
		}

		public static void SetDefaultSetting(this WebAssemblyHostBuilder hostBuilder, string name, string value)
		{
			// Writes only when the DefaultSettings entry is a string dictionary; otherwise the
			// value is dropped without error.
			if (hostBuilder.GetAttachedValue("Properties", new Dictionary<object, object>())["DefaultSettings"] is Dictionary<string, string> settings)
				settings[name] = value;
		}

		/// <summary>
		/// Appends to the Registrations list. The delegate affects only assemblies added after this
		/// call, because AddAssembly runs the list as it stands at that moment.
		/// </summary>
		public static WebAssemblyHostBuilder UseRegistration(this WebAssemblyHostBuilder hostBuilder, ServiceRegistrationDelegate registration)
		{
			((List<ServiceRegistrationDelegate>)hostBuilder.GetAttachedValue("Properties", default(Dictionary<object, object>)!)!["Registrations"]).Add(registration);
			return hostBuilder;
		}
		
		
		/// <summary>
		/// Covers only the assemblies loaded in the app domain at the time of the call.
		/// </summary>
		public static WebAssemblyHostBuilder AddAssemblies(this WebAssemblyHostBuilder hostBuilder)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
				hostBuilder.AddAssembly(assembly);
			return hostBuilder;
		}

		public static WebAssemblyHostBuilder AddAssembly(this WebAssemblyHostBuilder hostBuilder, Type type)
		{
			return hostBuilder.AddAssembly(type.Assembly);
		}

		public static WebAssemblyHostBuilder AddAssembly(this WebAssemblyHostBuilder hostBuilder, Assembly? assembly = null)
		{
			// When no assembly is given, the assembly of the caller is used.
			assembly = assembly ?? Assembly.GetCallingAssembly();
			// Before UseBlazor, or with no Registrations entry, the call does nothing instead of
			// throwing.
			if (!hostBuilder.TryGetAttachedValue("Properties", out Dictionary<object, object>? properties))
				return hostBuilder;
			if (!properties.TryGetValue("Registrations", out var data))
				return hostBuilder;
			// A new context is built for each delegate, and every one wraps the same shared
			// properties dictionary.
			foreach (var registration in (List<ServiceRegistrationDelegate>)data)
				registration(hostBuilder.Services, new PlatformBuilderContext(properties, hostBuilder.Configuration), assembly);
			return hostBuilder;
		}
	}
}
