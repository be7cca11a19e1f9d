/*
 * Extends IModuleTask with a started signal, both awaitable and observable, and a Restart call.
 */
using System;
using Platform.Tasks;

namespace Platform.Modules.Abstract
{
    public interface IModuleTaskWorker : IModuleTask
    {
        AsyncManualResetEvent IsStarted { get; }
        IObservable<bool> IsStartedObservable { get; }

        void Restart();
    }
}
