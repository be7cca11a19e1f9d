/*
 * Hands each batch to in-process handlers by raising the subscription event synchronously on the
 * writing thread. RaiseEvent invokes the static handler list, so handlers added through any
 * PlatformInteractiveLoggerSubscription instance receive these messages. An exception from a
 * handler is reported and not rethrown.
 */
using Microsoft.Extensions.Logging;
using System;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.EnumerableExtensions;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Platform.Logging.InteractiveLogger
{
  [ProviderAlias("Interactive")]
  public class PlatformInteractiveLoggerProvider : PlatformBatchLoggerProvider<PlatformInteractiveLoggerOptions>
  {
    private PlatformInteractiveLoggerSubscription _Subscription;
    private int _ProcessId;

    public PlatformInteractiveLoggerProvider(IConfiguration configuration, PlatformBatchLoggerFlushService flushService) : base(configuration, flushService)
    {
      _ProcessId = Process.GetCurrentProcess().Id;
      _Subscription = new PlatformInteractiveLoggerSubscription();
    }

    protected override string SectionName => "Interactive";

    internal override PlatformBatchLogger<PlatformInteractiveLoggerOptions> CreateLoggerImplementation(string categoryName)
    {
      return new PlatformInteractiveLogger(this, categoryName);
    }

    protected override Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages)
    {
      try
      {
        // ToArray gives handlers a fixed array that they can enumerate more than once.
        _Subscription.RaiseEvent(this, new PlatformInteractiveLoggerEventArgs() { Messages = messages.ToArray() });
      }
      catch (Exception e)
      {
        SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to write messages: {1}", SectionName, e.Message);
      }

      return Task.CompletedTask;
    }
  }
}
