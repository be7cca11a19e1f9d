/*
 * Writer contract whose default members do nothing, so an implementer overrides only the
 * asynchronous or synchronous path it needs.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging;

public interface IPlatformBatchLoggerWriter
{
    public Task WriteMessagesAsync(
        IEnumerable<PlatformBatchLoggerMessage> messages,
        CancellationToken cancellationToken) => 
        Task.CompletedTask;

    public void WriteMessages(IEnumerable<PlatformBatchLoggerMessage> messages)
    {
    }
}
