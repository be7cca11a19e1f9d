/*
 * Binds a category name to a PlatformDatabaseLoggerProvider; nothing is overridden, so every
 * logging behavior comes from PlatformBatchLogger.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Platform.Logging.DatabaseLogger
{
	public class PlatformDatabaseLogger : PlatformBatchLogger<PlatformDatabaseLoggerOptions>
    {
        public PlatformDatabaseLogger(PlatformDatabaseLoggerProvider provider, String categoryName) : base(provider, categoryName)
		{
		}
    }
}
