/*
 * Declares the synchronous operations of a data service for one entity type, the same set that
 * IMessageBusDataClient exposes as asynchronous overload groups, plus the same change notification
 * observable. A topic attribute marks the interface.
 */
using Platform.MessageBus.Implementation;
using System;

namespace Platform.MessageBus.Data
{
    [MessageBusTopic(null, "2.0", "*")]
    public interface IMessageBusDataService<TEntity>
        where TEntity : class
    {
        IObservable<ChangeNotification<TEntity>> ChangeNotificationObservable { get; }

        TEntity Create(TEntity item);

        TEntity Update(TEntity item);

        void Delete(TEntity item);

        /// <summary>
        /// Create, Update and Delete are each overloaded, and only the tagged forms carry a subject
        /// attribute, which gives them a name distinct from their untagged siblings.
        /// </summary>
        [MessageBusSubject("CreateTagged")]
        TEntity Create(TEntity item, string tag);

        [MessageBusSubject("UpdateTagged")]
        TEntity Update(TEntity item, string tag);

        [MessageBusSubject("DeleteTagged")]
        void Delete(TEntity item, string tag);

        void CreateMany(TEntity[] item, string tag);

        void UpdateMany(TEntity[] item, string tag);

        void DeleteMany(TEntity[] item, string tag);

        TEntity GetOne(TEntity item);

        MessageBusRestResults<TEntity> Get(MessageBusRestSelection select);

        MessageBusDataCreateResult<TEntity> GetOrCreate(string where, TEntity item, string tag);

        MessageBusDataCreateResult<TEntity> UpdateOrCreate(TEntity item, string tag);

        void DeleteIfExists(TEntity item, string tag);
    }
}
