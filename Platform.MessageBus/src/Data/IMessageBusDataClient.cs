/*
 * Declares the client side of a typed data channel for TEntity: single and batch create, update
 * and delete, lookups by entity or by selection, get-or-create, update-or-create and
 * delete-if-exists, plus an observable stream of change notification batches. Each operation is
 * declared as six overloads: with no target, with one MessageBusTransportName, or with an array of
 * them, each with and without a nullable TimeSpan timeout. A CancellationToken is always the last
 * parameter, and the timeout, when present, comes just before it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Platform.MessageBus.Models;

namespace Platform.MessageBus.Data
{
    /// <summary>
    /// The class constraint limits TEntity to reference types.
    /// </summary>
    public interface IMessageBusDataClient<TEntity> where TEntity : class
    {
        /// <summary>
        /// Delivers ChangeNotificationCollection&lt;TEntity&gt; batches, the same type that
        /// IMessageBusDataServer's RaiseChangeNotificationObservableAsync accepts.
        /// </summary>
        IObservable<ChangeNotificationCollection<TEntity>> ChangeNotificationObservable { get; }

        /// <summary>
        /// Untagged single-entity create; the matching tagged overloads add a string ptag right
        /// after pitem.
        /// </summary>
        Task<TEntity> CreateAsync(TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        /// <summary>
        /// The single-target overloads place the MessageBusTransportName before every other
        /// argument.
        /// </summary>
        Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        /// <summary>
        /// In this create group only, the array parameter is named transport; every other array
        /// overload names it to, which matters for callers using named arguments.
        /// </summary>
        Task<TEntity> CreateAsync(MessageBusTransportName[] transport, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName[] transport, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Untagged update overloads follow the same six-way pattern as create and return the
        /// entity.
        /// </summary>
        Task<TEntity> UpdateAsync(TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Untagged delete overloads return a plain Task with no result value.
        /// </summary>
        Task DeleteAsync(TEntity pitem, CancellationToken cancellationToken);
        Task DeleteAsync(TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName to, TEntity pitem, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName[] to, TEntity pitem, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName[] to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Tagged variants insert ptag between pitem and the optional timeout. A bare null as the
        /// second argument matches both the string ptag and the TimeSpan? timeout overloads and
        /// will not compile; cast it to the intended type.
        /// </summary>
        Task<TEntity> CreateAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        Task<TEntity> UpdateAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        Task DeleteAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Batch operations take an entity array and always require ptag; they return a plain Task
        /// with no entities, and none of them has an untagged overload.
        /// </summary>
        Task CreateManyAsync(TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task CreateManyAsync(TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task CreateManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task CreateManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task CreateManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task CreateManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        Task UpdateManyAsync(TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task UpdateManyAsync(TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task UpdateManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task UpdateManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task UpdateManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task UpdateManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        Task DeleteManyAsync(TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteManyAsync(TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Looks up a single entity by passing an entity instance rather than a key, with no tag
        /// parameter.
        /// </summary>
        Task<TEntity> GetOneAsync(TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(MessageBusTransportName to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(MessageBusTransportName to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(MessageBusTransportName[] to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(MessageBusTransportName[] to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Queries with a MessageBusDataSelection and wraps the matches in
        /// MessageBusDataResults&lt;TEntity&gt;.
        /// </summary>
        Task<MessageBusDataResults<TEntity>> GetAsync(MessageBusDataSelection pselect, CancellationToken cancellationToken);
        Task<MessageBusDataResults<TEntity>> GetAsync(MessageBusDataSelection pselect, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataResults<TEntity>> GetAsync(MessageBusTransportName to, MessageBusDataSelection pselect, CancellationToken cancellationToken);
        Task<MessageBusDataResults<TEntity>> GetAsync(MessageBusTransportName to, MessageBusDataSelection pselect, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataResults<TEntity>> GetAsync(MessageBusTransportName[] to, MessageBusDataSelection pselect, CancellationToken cancellationToken);
        Task<MessageBusDataResults<TEntity>> GetAsync(MessageBusTransportName[] to, MessageBusDataSelection pselect, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a pwhere string before the entity and tag, and returns a
        /// MessageBusDataCreateResult&lt;TEntity&gt; rather than the bare entity.
        /// </summary>
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string pwhere, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string pwhere, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName to, string pwhere, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName to, string pwhere, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName[] to, string pwhere, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName[] to, string pwhere, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Unlike GetOrCreateAsync it takes no pwhere string, only the entity and tag.
        /// </summary>
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// The tagged delete counterpart in the same six-overload set, returning a plain Task.
        /// </summary>
        Task DeleteIfExistsAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
    }
}
