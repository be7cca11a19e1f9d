/*
 * Declares a host that takes modules through AddModule and runs a lifecycle of initialize, start,
 * stop and restart. It publishes that lifecycle as an observable sequence of ModuleHostState
 * values. It also exposes identity fields, command-line arguments, a configuration root and a
 * service provider.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace Platform.Modules.Abstract
{
    public interface IModuleHost
    {
        string Id { get; }
        string Name { get; }
        string EnvironmentName { get; }
        string[] Arguments { get; }
        string Instance { get; }
        string Folder { get; }
        IConfigurationRoot Configuration { get; }
        IServiceProvider Provider { get; }
        /// <summary>
        /// This is the only property with a setter, so callers can change it after construction.
        /// </summary>
        bool IsRunningInteractive { set; get; }
        void AddModule(IModule module);
        void Initialize();
        IObservable<ModuleHostState> StateObservable { get; }
        Task StartAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Both parameters have defaults, so a call with no arguments passes a null timeout and an
        /// uncancellable token.
        /// </summary>
        Task<bool> WaitAsync(TimeSpan? timeout = default, CancellationToken cancellationToken = default);
        Task StopAsync();
        Task RestartAsync(CancellationToken cancellationToken);
        void Exit();
    }
}
