/*
 * Base for transport connectors and listeners; it holds an optional background worker task and
 * lets callers await it.
 */
using Platform.DependencyInjection;
using System.Threading.Tasks;

namespace Platform.MessageBus
{
    [Transient]
    public abstract class MessageBusTransportCollection
    {
        protected Task? WorkerTask { get; set; }

        public async Task WaitUntilFinishedAsync()
        {
            // Copied to a local so the null check and the await see the same task; with no worker
            // the method completes at once.
            Task? worker = WorkerTask;

            if(worker != null)
                await worker;
        }
    }
}
