/*
 * Exposes a cancellation token and a task, both readable and replaceable by callers.
 */
namespace Platform.Abstract
{
    using System.Threading;
    using System.Threading.Tasks;

    public interface IObservableAsyncArgument
    {
        CancellationToken CancellationToken { get; set; }
        Task Task { get; set; }
    }
}
