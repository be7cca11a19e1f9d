/*
 * Publishes store changes as an observable of values of reference type T.
 */
using System;

namespace Platform.Modules.Abstract
{
    public interface IStoreMonitor<T> where T : class
    {
        IObservable<T> StoreChangedObservable { get; }
    }
}
