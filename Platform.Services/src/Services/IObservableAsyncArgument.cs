/*
 * Describes an object exposing a cancellation token and a task, both readable and replaceable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    [Obsolete("Use AsyncEventHandler")]
    public interface IObservableAsyncArgument
    {
        CancellationToken CancellationToken { get; set; }
        Task Task { get; set; }
    }
}
