
/*
 * Declares a per-entity data handler contract for the REST message bus master, limited to
 * reference-type entities. Because it extends IQueryable, IOrderedQueryable and IQueryProvider,
 * one object is both a LINQ query source and the provider that runs those queries. It also offers
 * explicit asynchronous operations.
 */
namespace Platform.MessageBus.Rest
{
    /// <summary>
    /// Data Layer Handle Interface IMessageBusRestMasterEntityHandler
    /// </summary>
    public interface IMessageBusRestMasterEntityHandler<TEntity> : IQueryable<TEntity>, IOrderedQueryable<TEntity>, IQueryProvider
        where TEntity : class
    {
        MessageBusRestSubscription SubscribeChanges();
        Task<MessageBusEntityQueryResults<TEntity>> GetAsync(MessageBusEntityQuerySelection select, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(TEntity item, CancellationToken cancellationToken);
        /// <summary>
        /// Saves a batch given as an update collection and returns the resulting entities as an
        /// array.
        /// </summary>
        Task<TEntity[]> SaveChangesAsync(MessageBusEntityUpdateCollection<TEntity> request, CancellationToken cancellationToken);


        Task<TEntity> CreateAsync(TEntity item, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(TEntity item, CancellationToken cancellationToken);
        Task DeleteAsync(TEntity item, CancellationToken cancellationToken);

        /// <summary>
        /// These overloads add a tag, which is nullable, so the signature allows passing null.
        /// </summary>
        Task<TEntity> CreateAsync(TEntity item, string? tag, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(TEntity item, string? tag, CancellationToken cancellationToken);
        Task DeleteAsync(TEntity item, string? tag, CancellationToken cancellationToken);

        Task<TEntity[]> CreateAsync(TEntity[] items, string? tag, CancellationToken cancellationToken);
        Task<TEntity[]> UpdateAsync(TEntity[] items, string? tag, CancellationToken cancellationToken);
        Task DeleteAsync(TEntity[] items, string? tag, CancellationToken cancellationToken);

        /// <summary>
        /// These conditional variants take a where string alongside the entity. The two returning
        /// MessageBusDataCreateResult report an outcome, while DeleteIfExistsAsync returns no
        /// result.
        /// </summary>
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string where, TEntity item, string? tag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string where, TEntity item, string? tag, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(string where, TEntity item, string? tag, CancellationToken cancellationToken);
    }
}
