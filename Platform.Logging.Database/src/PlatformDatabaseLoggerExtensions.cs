/*
 * Registers the database logger provider on a logging builder. The three overloads differ only in
 * what they hand the provider: nothing extra, a writer factory, or a single writer.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.DatabaseLogger;

namespace Platform.Logging
{
	public static class PlatformDatabaseLoggerExtensions
	{
		public static ILoggingBuilder AddPlatformDatabaseLogger(this ILoggingBuilder builder, IConfiguration configuration)
		{
			// An exception while building or registering the provider is written to SimpleLogger
			// and not rethrown. The builder is returned either way, so calls can be chained.
			try
			{
				PlatformDatabaseLoggerProvider provider = new PlatformDatabaseLoggerProvider(configuration);
				builder.AddPlatformBatchLoggerProvider(provider);
			}
			catch(Exception exception)
			{
				SimpleLogger.WriteLine("Failed to add Database Logger: {0}", exception.Message);
			}
			return builder;
		}

		public static ILoggingBuilder AddPlatformDatabaseLogger(this ILoggingBuilder builder, IConfiguration configuration, Func<IPlatformBatchLoggerWriter> loggingMessageWriterFactory)
		{
			try
			{
				// The writer argument is null here, so only the factory reaches the provider.
				PlatformDatabaseLoggerProvider provider = new PlatformDatabaseLoggerProvider(configuration, loggingMessageWriterFactory, null);
				builder.AddPlatformBatchLoggerProvider(provider);
			}
			catch(Exception exception)
			{
				SimpleLogger.WriteLine("Failed to add Database Logger: {0}", exception.Message);
			}
			return builder;
		}

		public static ILoggingBuilder AddPlatformDatabaseLogger(this ILoggingBuilder builder, IConfiguration configuration, IPlatformBatchLoggerWriter writer)
		{
			try
			{
				// The factory argument is null here, so only this one writer instance reaches the
				// provider.
				PlatformDatabaseLoggerProvider provider = new PlatformDatabaseLoggerProvider(configuration, null, writer);
				builder.AddPlatformBatchLoggerProvider(provider);
			}
			catch(Exception exception)
			{
				SimpleLogger.WriteLine("Failed to add Database Logger: {0}", exception.Message);
			}
			return builder;
		}
	}
}
