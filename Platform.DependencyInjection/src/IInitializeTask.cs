/*
 * Defines a startup task: RunAsync does the work, and Order sets its place among the other tasks.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Platform.DependencyInjection
{
    public interface IInitializeTask
    {
        Task RunAsync(CancellationToken cancellationToken);
        int Order { get; }
    }
}
