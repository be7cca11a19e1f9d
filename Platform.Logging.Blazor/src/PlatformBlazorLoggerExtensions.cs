/*
 * Registers the Blazor console provider, using the first IJSRuntime registered as an instance. Any
 * failure is written through SimpleLogger, and the builder is still returned for chaining.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.BlazorLogger;
using System.Linq;
using Microsoft.JSInterop;

namespace Platform.Logging
{
	public static class PlatformBlazorLoggerExtensions
	{
		public static ILoggingBuilder AddPlatformBlazorLogger(this ILoggingBuilder builder, IConfiguration configuration)
		{
			try
			{
				// Only instance registrations count. A first match that is not IJSInProcessRuntime
				// becomes null and leads to the exception below.
				var jsRuntime = builder.Services
					.Where(s => s.ServiceType == typeof(IJSRuntime) && s.ImplementationInstance != null)
					.Select(s => s.ImplementationInstance as IJSInProcessRuntime)
					.FirstOrDefault();

				if (jsRuntime == null)
				{
					throw new NotSupportedException("There is no service for IJSRuntime in the service collection");
				}

				var blazorLoggerProvider = new PlatformBlazorLoggerProvider(configuration, jsRuntime);

				builder.AddPlatformBatchLoggerProvider(blazorLoggerProvider);
			}
			catch (Exception ex)
			{
				SimpleLogger.WriteLine("Failed to add Platform Blazor Logger: {0}", ex.Message);
			}
			return builder;
		}
	}
}
