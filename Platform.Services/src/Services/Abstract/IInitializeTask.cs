/*
 * Declares an ordered, cancellable initialization step; Name and Dependencies default to null
 * unless implemented.
 */
namespace Platform.Services.Abstract;
using System.Threading;
using System.Threading.Tasks;

public interface IInitializeTask
{
    int      Order        { get; }

    Task RunAsync(CancellationToken cancellationToken);

    public string   Name           => null;

    public string[] Dependencies   => null;
}
