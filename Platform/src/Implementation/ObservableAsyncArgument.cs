/*
 * Holds a cancellation token and a task as explicit interface properties, so they are visible only
 * through an IObservableAsyncArgument reference.
 */
namespace Platform.Implementation
{
    using Platform.Abstract;
    using System.Threading;
    using System.Threading.Tasks;

    public class ObservableAsyncArgument : IObservableAsyncArgument
    {
        CancellationToken IObservableAsyncArgument.CancellationToken { get; set; }
        Task IObservableAsyncArgument.Task { get; set; }
    }
}
