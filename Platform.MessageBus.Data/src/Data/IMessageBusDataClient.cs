/*
 * Declares the asynchronous, caller-side form of each operation on IMessageBusDataService for one
 * entity type, plus the same change notification stream. Each operation comes as a group of six
 * overloads built from the same choices: no target, one MessageBusTransportName or an array of
 * them, each with and without a nullable TimeSpan timeout. Every overload ends with a
 * CancellationToken. Results keep the shapes the service returns, wrapped in Task, and void
 * service methods become a plain Task.
 */
using Platform.MessageBus.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Data
{
    /// <summary>
    /// TEntity is limited to reference types, the same constraint as on the server and service
    /// interfaces, so one entity class can fill all three.
    /// </summary>
    public interface IMessageBusDataClient<TEntity>
        where TEntity : class
    {
        /// <summary>
        /// Change notifications arrive through an IObservable, so callers subscribe instead of
        /// polling; the element type is the same ChangeNotification&lt;TEntity&gt; that
        /// IMessageBusDataServer takes in RaiseChangeNotificationObservableAsync.
        /// </summary>
        IObservable<ChangeNotification<TEntity>> ChangeNotificationObservable { get; }
        /// <summary>
        /// Untagged single-item create. Like the other single-item writes that return a value, it
        /// yields a TEntity rather than a bare Task, mirroring Create on the service.
        /// </summary>
        Task<TEntity> CreateAsync(TEntity pitem, CancellationToken cancellationToken);
        /// <summary>
        /// The nullable TimeSpan adds a per-call timeout beside the cancellation token, and it may
        /// be passed as null.
        /// </summary>
        Task<TEntity> CreateAsync(TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        /// <summary>
        /// A single MessageBusTransportName picks one target for the call.
        /// </summary>
        Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        /// <summary>
        /// An array of MessageBusTransportName names several targets; in this group the parameter
        /// is called transport, while the other array overloads call it to, so callers using named
        /// arguments must write transport: here.
        /// </summary>
        Task<TEntity> CreateAsync(MessageBusTransportName[] transport, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName[] transport, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Untagged update group, with the same six-way shape as create and also returning the
        /// entity.
        /// </summary>
        Task<TEntity> UpdateAsync(TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Delete overloads return a plain Task, matching the void Delete on the service, so
        /// completion or a faulted task is the only outcome a caller sees.
        /// </summary>
        Task DeleteAsync(TEntity pitem, CancellationToken cancellationToken);
        Task DeleteAsync(TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName to, TEntity pitem, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName[] to, TEntity pitem, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName[] to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Tagged create adds a string tag after the entity and matches the service overload whose
        /// subject is CreateTagged.
        /// </summary>
        Task<TEntity> CreateAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> CreateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Tagged update, matching the service overload whose subject is UpdateTagged.
        /// </summary>
        Task<TEntity> UpdateAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<TEntity> UpdateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Tagged delete, matching the service overload whose subject is DeleteTagged.
        /// </summary>
        Task DeleteAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Batch create takes an array of entities and returns a bare Task, so unlike single-item
        /// create no entities come back. The batch groups have no untagged form, so a tag is always
        /// required.
        /// </summary>
        Task CreateManyAsync(TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task CreateManyAsync(TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task CreateManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task CreateManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task CreateManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task CreateManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Batch update, with the same shape as batch create.
        /// </summary>
        Task UpdateManyAsync(TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task UpdateManyAsync(TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task UpdateManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task UpdateManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task UpdateManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task UpdateManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Batch delete, with the same shape as batch create.
        /// </summary>
        Task DeleteManyAsync(TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteManyAsync(TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteManyAsync(MessageBusTransportName to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteManyAsync(MessageBusTransportName[] to, TEntity[] pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);


        /// <summary>
        /// Single-item read takes a TEntity and returns a TEntity, mirroring GetOne on the service,
        /// and has no tag parameter.
        /// </summary>
        Task<TEntity> GetOneAsync(TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(MessageBusTransportName to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(MessageBusTransportName to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(MessageBusTransportName[] to, TEntity pitem, CancellationToken cancellationToken);
        Task<TEntity> GetOneAsync(MessageBusTransportName[] to, TEntity pitem, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Query read: a MessageBusRestSelection goes in, and a MessageBusRestResults comes back
        /// holding two counts beside the entity array.
        /// </summary>
        Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusRestSelection pselect, CancellationToken cancellationToken);
        Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusRestSelection pselect, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusTransportName to, MessageBusRestSelection pselect, CancellationToken cancellationToken);
        Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusTransportName to, MessageBusRestSelection pselect, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusTransportName[] to, MessageBusRestSelection pselect, CancellationToken cancellationToken);
        Task<MessageBusRestResults<TEntity>> GetAsync(MessageBusTransportName[] to, MessageBusRestSelection pselect, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// GetOrCreate takes a where string before the entity and a tag after it, and returns
        /// MessageBusDataCreateResult&lt;TEntity&gt; rather than a bare TEntity.
        /// </summary>
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string pwhere, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(string pwhere, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName to, string pwhere, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName to, string pwhere, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName[] to, string pwhere, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> GetOrCreateAsync(MessageBusTransportName[] to, string pwhere, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// UpdateOrCreate has no where string, so only the entity and the tag are passed; it
        /// returns the same MessageBusDataCreateResult type as GetOrCreate.
        /// </summary>
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task<MessageBusDataCreateResult<TEntity>> UpdateOrCreateAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// DeleteIfExists returns a plain Task like Delete. Like the batch and OrCreate groups, it
        /// exists only in tagged form.
        /// </summary>
        Task DeleteIfExistsAsync(TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(MessageBusTransportName to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(MessageBusTransportName to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, CancellationToken cancellationToken);
        Task DeleteIfExistsAsync(MessageBusTransportName[] to, TEntity pitem, string ptag, TimeSpan? timeout, CancellationToken cancellationToken);
    }
}
