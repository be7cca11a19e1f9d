namespace Platform.Signals;

/// <summary>
/// Implemented by types that receive a signal of this argument type both when it is raised
/// synchronously and when it is raised asynchronously.
/// </summary>
public interface IDualSignalHandler<TEventArgs> : ISignalHandler<TEventArgs>, IAsyncSignalHandler<TEventArgs>
{
}
