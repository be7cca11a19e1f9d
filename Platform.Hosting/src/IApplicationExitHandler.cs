/*
 * Contract for an async handler given the host and a token, yielding an integer.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting
{
    public interface IApplicationExitHandler
    {
        Task<int> RunAsync(IHost host, CancellationToken cancellationToken);
    }
}
