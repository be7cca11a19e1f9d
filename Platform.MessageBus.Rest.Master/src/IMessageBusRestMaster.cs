
/*
 * Declares the contract for a REST message bus master: a push stream of change collections,
 * explicit subscriptions, and cancellable asynchronous save and query operations.
 */
namespace Platform.MessageBus.Rest
{
    public interface IMessageBusRestMaster
    {
        IObservable<MessageBusRestChangeCollection> ChangedObservable { get; }

        MessageBusRestSubscription SubscribeChanges();

        Task<MessageBusRestChangeCollection> SaveChangesAsync(MessageBusRestChangeCollection item, CancellationToken cancellationToken);

        Task<MessageBusRestChangeCollection> GetAsync(MessageBusRestQuerySelection item, CancellationToken cancellationToken);
    }
}
