/*
 * Declares the asynchronous operations for reading and changing entities of one reference type
 * TEntity: selection queries, single fetches, batched saves, create, update and delete, tagged and
 * array forms, and conditional get-or-create, update-or-create and delete-if-exists. Each
 * operation comes as four overloads: with or without a leading string `to`, and with or without a
 * nullable TimeSpan timeout. Every overload ends with a CancellationToken that defaults to none.
 * Only signatures are declared here, so what happens on a null timeout, a missing entity or a
 * failed call depends on the implementing class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Rest.Master
{
    /// <summary>
    /// The class constraint keeps TEntity a reference type. Callers pick an overload only by
    /// argument count and position, so the place of each string argument matters more than its
    /// name.
    /// </summary>
    public interface IMessageBusRestMasterEntityHandler<TEntity> where TEntity : class
    {
        /// <summary>
        /// The selection argument has the type that QueryTranslator.Translate returns from a LINQ
        /// expression: Where text, Order entries such as "Name ASC", Skip, Take and dotted Include
        /// paths. Results come back wrapped in MessageBusEntityQueryResults rather than as a bare
        /// array.
        /// </summary>
        Task<MessageBusEntityQueryResults<TEntity>> GetAsync(MessageBusEntityQuerySelection select, CancellationToken cancellationToken = default);
        Task<MessageBusEntityQueryResults<TEntity>> GetAsync(MessageBusEntityQuerySelection select, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<MessageBusEntityQueryResults<TEntity>> GetAsync(string to, MessageBusEntityQuerySelection select, CancellationToken cancellationToken = default);
        Task<MessageBusEntityQueryResults<TEntity>> GetAsync(string to, MessageBusEntityQuerySelection select, TimeSpan? timeout, CancellationToken cancellationToken = default);

        #region Single
        /// <summary>
        /// A single fetch takes a whole TEntity as its argument instead of a selection or key, and
        /// returns one TEntity.
        /// </summary>
        Task<TEntity> GetOneAsync(TEntity item, CancellationToken cancellationToken = default);
        Task<TEntity> GetOneAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity> GetOneAsync(string to, TEntity item, CancellationToken cancellationToken = default);
        Task<TEntity> GetOneAsync(string to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends a whole MessageBusEntityUpdateCollection in one call and returns an array of
        /// TEntity, unlike the per-item Create, Update and Delete methods below.
        /// </summary>
        Task<TEntity[]> SaveChangesAsync(MessageBusEntityUpdateCollection<TEntity> request, CancellationToken cancellationToken = default);
        Task<TEntity[]> SaveChangesAsync(MessageBusEntityUpdateCollection<TEntity> request, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity[]> SaveChangesAsync(string to, MessageBusEntityUpdateCollection<TEntity> request, CancellationToken cancellationToken = default);
        Task<TEntity[]> SaveChangesAsync(string to, MessageBusEntityUpdateCollection<TEntity> request, TimeSpan? timeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Create returns a TEntity of its own, so callers that need the stored form should read
        /// the returned value rather than the argument they passed in.
        /// </summary>
        Task<TEntity> CreateAsync(TEntity item, CancellationToken cancellationToken = default);
        Task<TEntity> CreateAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity> CreateAsync(string to, TEntity item, CancellationToken cancellationToken = default);
        Task<TEntity> CreateAsync(string to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken = default);
        /// <summary>
        /// Update has the same four shapes as Create and also returns a TEntity.
        /// </summary>
        Task<TEntity> UpdateAsync(TEntity item, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(string to, TEntity item, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(string to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken = default);
        /// <summary>
        /// Delete returns a bare Task, so its completion carries no entity back to the caller.
        /// </summary>
        Task DeleteAsync(TEntity item, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity item, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task DeleteAsync(string to, TEntity item, CancellationToken cancellationToken = default);
        Task DeleteAsync(string to, TEntity item, TimeSpan? timeout, CancellationToken cancellationToken = default);
        #endregion

        #region Single - Tag

        /// <summary>
        /// These overloads add a string tag right after the item and before the timeout. Since `to`
        /// always comes before the item and tag always after it, the item's position is what keeps
        /// the two strings apart.
        /// </summary>
        Task<TEntity> CreateAsync(TEntity item, string tag, CancellationToken cancellationToken = default);
        Task<TEntity> CreateAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity> CreateAsync(string to, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task<TEntity> CreateAsync(string to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity item, string tag, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(string to, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(string to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity item, string tag, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task DeleteAsync(string to, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task DeleteAsync(string to, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        #endregion

        #region Multiple - Tag
        /// <summary>
        /// Array forms exist only with a tag; no untagged overload takes TEntity[]. Create and
        /// Update return arrays, while Delete returns a bare Task.
        /// </summary>
        Task<TEntity[]> CreateAsync(TEntity[] items, string tag, CancellationToken cancellationToken = default);
        Task<TEntity[]> CreateAsync(TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity[]> CreateAsync(string to, TEntity[] items, string tag, CancellationToken cancellationToken = default);
        Task<TEntity[]> CreateAsync(string to, TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity[]> UpdateAsync(TEntity[] items, string tag, CancellationToken cancellationToken = default);
        Task<TEntity[]> UpdateAsync(TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<TEntity[]> UpdateAsync(string to, TEntity[] items, string tag, CancellationToken cancellationToken = default);
        Task<TEntity[]> UpdateAsync(string to, TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity[] items, string tag, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task DeleteAsync(string to, TEntity[] items, string tag, CancellationToken cancellationToken = default);
        Task DeleteAsync(string to, TEntity[] items, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        #endregion

        #region Single Conditional - Tag
        /// <summary>
        /// Here the string `where` comes before the item. In the `to` overloads, `to` and `where`
        /// are adjacent strings, so swapping them still compiles. The result is a
        /// MessageBusDataCreateResult rather than a bare TEntity.
        /// </summary>
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string where, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string to, string where, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string to, string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same argument order as GetOrCreateAsync and returns the same
        /// MessageBusDataCreateResult type.
        /// </summary>
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string where, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string to, string where, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(string to, string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same where, item and tag arguments as the other conditional calls but returns
        /// a bare Task.
        /// </summary>
        Task DeleteIfExistsAsync(string where, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task DeleteIfExistsAsync(string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        Task DeleteIfExistsAsync(string to, string where, TEntity item, string tag, CancellationToken cancellationToken = default);
        Task DeleteIfExistsAsync(string to, string where, TEntity item, string tag, TimeSpan? timeout, CancellationToken cancellationToken = default);
        #endregion
    }
}
