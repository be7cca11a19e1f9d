/*
 * Declares one asynchronous unit of work that accepts a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Abstract
{
    public interface IModuleTask
    {
        Task RunAsync(CancellationToken cancellationToken);
    }
}
