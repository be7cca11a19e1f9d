/*
 * Contract for an application body run asynchronously with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    public interface IHostApplication
    {
        Task RunAsync(CancellationToken cancellationToken);
    }
}
