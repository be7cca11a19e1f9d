/*
 * Internal contract for an asynchronous flush that callers can cancel through a token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging;

internal interface ILoggerFlushProvider
{
    Task FlushAsync(CancellationToken cancellationToken = default);
}
