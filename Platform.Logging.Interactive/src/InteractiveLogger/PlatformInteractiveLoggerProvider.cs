/*
 * Logging provider, registered under the "Interactive" alias, that sends each batch of log
 * messages to in-process event handlers rather than to a file or other sink. It creates one
 * interactive logger per category. Its WriteMessages override copies each batch into an array and
 * raises the event through its subscription. Any exception during that call is caught and reported
 * through SimpleLogger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Platform.Logging.InteractiveLogger
{
    [ProviderAlias("Interactive")]
    public class PlatformInteractiveLoggerProvider :
        PlatformBatchLoggerProvider<PlatformInteractiveLoggerOptions>
    {
        /// <summary>
        /// Raising through this instance reaches handlers added through any subscription instance,
        /// because the handler list it invokes is static.
        /// </summary>
        private PlatformInteractiveLoggerSubscription _Subscription;
        private int _ProcessId;

        public PlatformInteractiveLoggerProvider(IConfiguration configuration)
            : base(configuration, null, null)
        {
            _ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
            _Subscription = new PlatformInteractiveLoggerSubscription();
        }

        /// <summary>
        /// Name of the configuration section that this provider's options are read from.
        /// </summary>
        protected override string SectionName => "Interactive";

        protected override PlatformBatchLogger<PlatformInteractiveLoggerOptions> CreateLoggerImplementation(
            string categoryName)
        {
            return new PlatformInteractiveLogger(this, categoryName);
        }

        protected override void WriteMessages(IEnumerable<PlatformBatchLoggerMessage> messages)
        {
            try
            {
                // ToArray builds the sequence once, so every handler receives the same fixed
                // array.
                _Subscription.RaiseEvent(this, new PlatformInteractiveLoggerEventArgs
                {
                    Messages = messages.ToArray()
                });
            }
            catch (System.Exception ex)
            {
                // A throwing handler stops the handlers after it in the invocation list; the
                // exception is caught here so it does not escape WriteMessages.
                SimpleLogger.WriteLine(
                    ConfigurationSection,
                    "{0} Logger Failed to write messages: {1}",
                    this.SectionName,
                    ex.Message);
            }
        }
    }
}
