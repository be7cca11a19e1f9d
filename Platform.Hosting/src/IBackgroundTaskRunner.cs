using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    /// <summary>
    /// Runs tracked fire-and-forget jobs that are cancelled when the host stops.
    /// </summary>
    public interface IBackgroundTaskRunner
    {
        void Start(string name, Func<CancellationToken, Task> method, TimeSpan? timeout = null, CancellationToken cancellationToken = default);

        Task StartAsync(string name, Func<CancellationToken, Task> method, TimeSpan? timeout = null, CancellationToken cancellationToken = default);
    }
}
