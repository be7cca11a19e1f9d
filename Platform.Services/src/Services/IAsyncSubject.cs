using System;
using Platform.Obsolete;

namespace Platform.Services
{
    /// <summary>
    /// Shared subject behind AsyncObservable (subscribe side) and AsyncObserver (publish side).
    /// </summary>
    [Obsolete("Use AsyncEventHandler")]
    public interface IAsyncSubject<TItem> : IAsyncObservable<TItem>, IAsyncObserver<TItem>
    {
    }
}
