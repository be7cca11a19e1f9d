/*
 * Plugs a file sink into the platform's batch logging. The provider, registered under the "File"
 * alias, creates one logger per category and hands every batch of messages and every cleanup
 * request to one shared LogFile, which does the disk work. LogFile is built lazily on the first
 * configuration change and reloaded on each later change, so settings edited at run time take
 * effect without recreating the provider.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.FileLogger
{
    public class PlatformFileLogger : PlatformBatchLogger<PlatformFileLoggerOptions>
    {
        public PlatformFileLogger(PlatformFileLoggerProvider provider, string categoryName)
            : base(provider, categoryName) { }
    }

    /// <summary>
    /// Sizes are in bytes and are read by LogFile.LoadConfiguration. FileSizeLimit defaults to 10
    /// MiB, a missing or zero TotalSizeLimit or DiskSpaceLimit turns that cleanup rule off, and
    /// Filename replaces the source-derived file prefix.
    /// </summary>
    public class PlatformFileLoggerOptions : PlatformBatchLoggerOptions
    {
        public string Filename { get; set; }
        public int? FileSizeLimit { get; set; }
        public int? TotalSizeLimit { get; set; }
        public int? DiskSpaceLimit { get; set; }
        public bool? UseExternalDetailFiles { get; set; }
    }

    [ProviderAlias("File")]
    public class PlatformFileLoggerProvider : PlatformBatchLoggerProvider<PlatformFileLoggerOptions>
    {
        private LogFile LogFile;

        public PlatformFileLoggerProvider(IConfiguration configuration)
            : base(configuration, null, null) { }

        protected override string SectionName => "File";

        protected override PlatformBatchLogger<PlatformFileLoggerOptions> CreateLoggerImplementation(string categoryName)
        {
            return new PlatformFileLogger(this, categoryName);
        }

        /// <summary>
        /// On the first call the LogFile constructor has already loaded the settings, so they are
        /// read twice; later calls only reload them.
        /// </summary>
        protected override void OnConfigurationChanged()
        {
            if (LogFile == null)
            {
                LogFile = new LogFile(Configuration, SectionName);
            }
            base.OnConfigurationChanged();
            LogFile.LoadConfiguration();
        }
        protected override Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            return LogFile?.WriteMessagesAsync(messages, cancellationToken);
        }
        protected override bool IsCleanupConfigured()
        {
            return LogFile?.IsCleanupConfigured() ?? false;
        }

        protected override Task CleanupLoggingAsync(CancellationToken cancellationToken)
        {
            return LogFile?.CleanupLoggingAsync(cancellationToken);
        }
    }
}
