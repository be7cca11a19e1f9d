/*
 * Declares the contract for a data service over one entity type: single and batch create, update
 * and delete, each optionally carrying a tag string, plus lookups, get-or-create and
 * update-or-create. It also exposes an observable stream of change notification collections. The
 * interface is marked as a message bus topic at version 2.0.
 */
using Platform.Core.MessageBus;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Implementation;
using System;

namespace Platform.MessageBus.Data
{
    [MessageBusTopic(version:"2.0")]
    public interface IMessageBusDataService<TEntity> where TEntity : class
    {
        IObservable<ChangeNotificationCollection<TEntity>> ChangeNotificationObservable { get; }
        TEntity Create(TEntity item);
        TEntity Update(TEntity item);
        void Delete(TEntity item);
        /// <summary>
        /// The tagged overloads share their method names with the untagged ones, so each gets an
        /// explicit, distinct subject name, with addPayloadKeys set to false.
        /// </summary>
        [MessageBusSubject(addPayloadKeys: false, name: "CreateTagged")]
        TEntity Create(TEntity item, string tag);
        [MessageBusSubject(addPayloadKeys: false,name: "UpdateTagged")]
        TEntity Update(TEntity item, string tag);
        [MessageBusSubject(addPayloadKeys: false, name: "DeleteTagged")]
        void Delete(TEntity item, string tag);
        void CreateMany(TEntity[] item, string tag);
        void UpdateMany(TEntity[] item, string tag);
        void DeleteMany(TEntity[] item, string tag);
        TEntity GetOne(TEntity item);
        MessageBusDataResults<TEntity> Get(MessageBusDataSelection select);
        MessageBusDataCreateResult<TEntity> GetOrCreate(string where, TEntity item, string tag);
        MessageBusDataCreateResult<TEntity> UpdateOrCreate(TEntity item, string tag);
        void DeleteIfExists(TEntity item, string tag);

    }
}
