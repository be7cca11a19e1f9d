/*
 * Exposes an AsyncManualResetEvent named IsLoaded that callers can await.
 */
namespace Platform.Services.Abstract;

using Platform.Tasks;

public interface IAsyncLoader
{
    AsyncManualResetEvent IsLoaded { get; }
}
