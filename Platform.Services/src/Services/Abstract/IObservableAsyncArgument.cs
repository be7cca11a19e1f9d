/*
 * Declares a settable CancellationToken and Task pair carried as one argument.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services.Abstract;

public interface IObservableAsyncArgument
{
    CancellationToken CancellationToken { get; set; }

    Task Task { get; set; }
}
