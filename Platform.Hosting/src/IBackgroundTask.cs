/*
 * Long-running work that RunBackgroundTasksAsync starts unless AutoStart is false.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    public interface IBackgroundTask
    {
        Task RunAsync(CancellationToken cancellationToken);

        bool AutoStart => true;
    }
}
