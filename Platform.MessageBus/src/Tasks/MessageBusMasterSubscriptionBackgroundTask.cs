/*
 * Keeps a subscription to one topic subject on the connected master. When the connected host
 * changes, it sends a default request to the old host and GetRequest to the new one, and passes
 * that reply to OnInitialDataAsync. Event messages are replayed after NotificationDelay and reach
 * OnChangedDataAsync only when they come from the connected host.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Logging;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Tasks;

public abstract class MessageBusMasterSubscriptionBackgroundTask<TRequest, TResponse> : MessageBusMasterConnectionBackgroundTask
{
    protected TimeSpan NotificationDelay { get; set; } = TimeSpan.FromMilliseconds(500);

    public MessageBusMasterSubscriptionBackgroundTask()
    {
        ((IMessageBusInternal)MessageBus).AddSubjectHandler(MessageType.Event, TopicName, SubjectName, OnSubscriptionChangedAsync);
    }

    protected override async Task<Boolean> OnConnectionChangedAsync(String? oldHostname, String? newHostname, CancellationToken cancellationToken)
    {
        try
        {
            // if the previous hostname is still registered we try to unsubscribe the topic from the previous master
            if (!String.IsNullOrEmpty(oldHostname) &&
                MessageBus.GetRegistrations().Expand()
                    .WithHostPattern(oldHostname!)
                    .Any())
            {
                // Sends the default TRequest; any failure here is only logged, so the new
                // subscription is still attempted.
                await MessageBus.GetResponseAsync<TRequest, TResponse>(oldHostname!, TopicName, SubjectName, default,
                    TimeSpan.FromSeconds(5), cancellationToken);
            }
        }
        catch (Exception exception)
        {
            Logger.Warning(exception, $"Failed to unsubscribe from {oldHostname} {TopicName} {SubjectName}");
        }

        try
        {
            // if the new connected hostname is registered we subscribe on the new connection to the topic
            if (!String.IsNullOrEmpty(newHostname) &&
                MessageBus.GetRegistrations().Expand()
                    .WithHostPattern(newHostname!)
                    .Any())
            {
                var response = await MessageBus.GetResponseAsync<TRequest, TResponse>(newHostname!, TopicName, SubjectName!,
                    GetRequest(), TimeSpan.FromSeconds(5), cancellationToken);
            
                await OnInitialDataAsync(response, cancellationToken);
            }
            
            // Also reached when the new hostname is empty or no longer registered, so
            // ConnectedHostname is updated without subscribing.
            return true;
        }
        catch (Exception exception)
        {
            Logger.Warning(exception, $"Failed to Subscribe to {newHostname} {TopicName} {SubjectName}");
            
            // Returning false keeps ConnectedHostname unchanged, and this retry ten seconds later
            // runs the connection check again.
            Schedule(() => OnConnectionsChangedAsync(cancellationToken), TimeSpan.FromSeconds(10));
        
            return false;
        }
    }
    
    protected abstract String SubjectName { get; }

    private async Task OnSubscriptionChangedAsync(IServiceScope scope, IncomingMessage message, CancellationToken cancellationToken)
    {
        // The lambda's arguments are evaluated when the scheduled action runs, so the sender and
        // content are read after NotificationDelay (500 ms by default).
        Schedule(() => OnSubscriptionChangedAsync(message.MessageHeader.From, message.GetContent<TResponse>(), cancellationToken), NotificationDelay);
    }

    private async Task OnSubscriptionChangedAsync(String from, TResponse response, CancellationToken cancellationToken)
    {
        // Compared against the host connected when the action runs, so events from a previous
        // master are dropped.
        if (from == ConnectedHostname)
            await OnChangedDataAsync(response!, cancellationToken);
    }

    protected abstract TRequest GetRequest();
    protected abstract Task OnInitialDataAsync(TResponse response, CancellationToken cancellationToken);

    protected abstract Task OnChangedDataAsync(TResponse response, CancellationToken cancellationToken);
}
