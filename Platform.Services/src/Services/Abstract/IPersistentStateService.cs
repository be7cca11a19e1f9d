/*
 * Declares asynchronous, cancellable saving and loading of a generic model, each with and without
 * an explicit path string; the load methods also take a Func<TModel> callback.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services.Abstract;
using System;

public interface IPersistentStateService
{
    Task SaveUserStateAsync<TModel>(TModel model, CancellationToken cancellationToken);

    Task SaveUserStateAsync<TModel>(string path, TModel model, CancellationToken cancellationToken);

    Task<TModel> LoadUserStateAsync<TModel>(Func<TModel> defaultCallback, CancellationToken cancellationToken);

    Task<TModel> LoadUserStateAsync<TModel>(string path, Func<TModel> defaultCallback, CancellationToken cancellationToken);
}
