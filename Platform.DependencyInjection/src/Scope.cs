using Microsoft.Extensions.DependencyInjection;

namespace Platform.DependencyInjection;

/// <summary>
/// A service scope that also owns objects handed to it; they are disposed, last added first,
/// before the scope itself.
/// </summary>
public interface IScope : IServiceScope
{
    void AddDisposable(IDisposable disposable);
}

class Scope(IServiceScope scope) : IScope
{
    readonly Stack<IDisposable> Disposables = new();

    public IServiceProvider ServiceProvider => scope.ServiceProvider;

    public void AddDisposable(IDisposable disposable)
    {
        lock (Disposables)
        {
            Disposables.Push(disposable);
        }
    }

    public void Dispose()
    {
        lock (Disposables)
        {
            while (Disposables.TryPop(out var disposable))
            {
                disposable.Dispose();
            }
        }
        scope.Dispose();
    }
}
