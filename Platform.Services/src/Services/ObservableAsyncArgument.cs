/*
 * Implements both properties explicitly, so they are reachable only through an
 * IObservableAsyncArgument reference.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    [Obsolete("Use AsyncEventHandler")]
    public class ObservableAsyncArgument : IObservableAsyncArgument
    {
        CancellationToken IObservableAsyncArgument.CancellationToken { get; set; }
        Task IObservableAsyncArgument.Task { get; set; }
    }
}
