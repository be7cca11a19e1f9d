/*
 * Declares an asynchronous startup step that accepts a cancellation token and exposes an integer
 * Order.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Abstract
{
    public interface IInitializeTask
    {
        Task RunAsync(CancellationToken cancellationToken);
        int Order { get; }
    }
}
