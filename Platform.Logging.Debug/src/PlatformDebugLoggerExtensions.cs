/*
 * Registers a debug-output logger provider built from the given configuration. Any exception
 * during creation or registration is written to SimpleLogger and swallowed, so the builder is
 * still returned.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.DebugLogger;
using System;

namespace Platform.Logging
{
	public static class PlatformDebugLoggerExtensions
	{
		public static ILoggingBuilder AddPlatformDebugLogger(this ILoggingBuilder builder, IConfiguration configuration)
		{
			try
			{
				var debugLoggerProvider = new PlatformDebugLoggerProvider(configuration);
				builder.AddPlatformBatchLoggerProvider(debugLoggerProvider);
			}
			catch (Exception ex)
			{
				SimpleLogger.WriteLine("Failed to add Platform Debug Logger: {0}", ex.Message);
			}

			return builder;
		}
	}
}
