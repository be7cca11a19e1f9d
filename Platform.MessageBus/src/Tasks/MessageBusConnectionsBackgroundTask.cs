/*
 * Runs connection checks for a message bus as queued work. One check is queued at start, and each
 * registration change on the bus schedules another. Every run executes the actions that have been
 * dequeued. Subclasses supply the check itself and the topic.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Hosting;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Tasks;

public abstract class MessageBusConnectionsBackgroundTask : WorkerBackgroundTask<Func<Task>>
{
    protected readonly IMessageBus MessageBus;

    public MessageBusConnectionsBackgroundTask()
    {
        // Resolved in the base constructor, so derived constructors can already use MessageBus.
        MessageBus = ServiceProvider.GetRequiredService<IMessageBus>();
    }

    protected abstract String TopicName { get; }

    protected override async Task OnRunsAsync(CancellationToken cancellationToken)
    {
        // The subscription lives only for this run and is disposed in the finally block, even when
        // the run throws.
        var subscription = MessageBus.RegistrationChanged.Subscribe(c => OnRegistrationsChanged(c, cancellationToken));

        try
        {
            await base.OnRunsAsync(cancellationToken);
        }
        finally
        {
            subscription?.Dispose();
        }
    }

    protected override async Task<TimeSpan?> OnStartAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        void Process()
        {
            Enqueue(() => OnConnectionsChangedAsync(cancellationToken));
        }

        Process();

        return TimeSpan.FromSeconds(10);
    }

    protected override async Task<TimeSpan?> OnRunAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        foreach (var action in Dequeue()) // collect queued actions to be executed
            await action();

        return null; // no next run because we just want to run the tasks when there are registration changes
    }

    private void OnRegistrationsChanged(TransportRegistrationChange change, CancellationToken cancellationToken)
    {
        // Pending work is reset before a fresh check is scheduled ten seconds out.
        ResetQueue();

        Schedule(() => OnConnectionsChangedAsync(cancellationToken), TimeSpan.FromSeconds(10));
    }

    protected abstract Task OnConnectionsChangedAsync(CancellationToken cancellationToken);
}
