/*
 * Startup step that RunInitializersAsync runs in Order, after its named Dependencies.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    public interface IInitializeTask
    {
        int Order { get; }
        Task RunAsync(CancellationToken cancellationToken);
        string? Name => default;
        string[]? Dependencies => default;
    }
}
