/*
 * Declares an asynchronous flush that callers can cancel through a token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging;

public interface ILoggerFlush
{
    Task FlushAsync(CancellationToken cancellationToken = default(CancellationToken));
}
