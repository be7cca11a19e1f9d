/*
 * Contract for an async handler given the host that reports which startup steps to skip.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting
{
    public interface IApplicationStartHandler
    {
        Task<ApplicationStartResult> RunAsync(IHost host, CancellationToken cancellationToken);
    }
}
