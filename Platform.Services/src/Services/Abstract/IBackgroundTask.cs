/*
 * Declares a cancellable background run whose AutoStart default implementation returns true.
 */
namespace Platform.Services.Abstract;
using System.Threading;
using System.Threading.Tasks;

public interface IBackgroundTask
{
    Task RunAsync(CancellationToken cancellationToken);

    public bool AutoStart => true;
}
