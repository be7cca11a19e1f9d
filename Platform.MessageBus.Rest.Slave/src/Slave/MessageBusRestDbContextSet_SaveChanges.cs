/*
 * Applies a batch of creates, updates and deletes for one entity type and commits them with a
 * single SaveChangesAsync call. It first stamps the context with the message sender and, when both
 * sides support it, the request's tag. Items are queued in the order create, update, delete, and
 * the same instances come back in that order.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.MessageBus.CodeGen;

namespace Platform.MessageBus.Rest.Slave
{
    /// <summary>
    /// Сохранить изменения в сущностях в контексте.
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    /// <typeparam name="TEntity"></typeparam>
    [Scoped]
    public class MessageBusRestDbContextSet_SaveChanges<TContext, TEntity> : MessageBusSubjectHandler
        where TContext : DbContext
        where TEntity : class
    {
        readonly TContext DataContext;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public MessageBusRestDbContextSet_SaveChanges(TContext context)
        {
            DataContext = context;
        }

        /// <summary>
        /// Обработка.
        /// </summary>
        /// <param name="request">Запрос.</param>
        /// <param name="cancellationToken">Признак отмены операции.</param>
        /// <returns>Ответ.</returns>
        public async Task<TEntity[]> ExecuteAsync(MessageBusEntityUpdateCollection<TEntity> request, CancellationToken cancellationToken)
        {
            if (DataContext is IObjectWithOrigin dataContextReference)
            {
                dataContextReference.Origin = Message.MessageHeader.From;
            }

            if (DataContext is IObjectWithTag dataContextTag && request is IObjectWithTag requestTag)
            {
                dataContextTag.Tag = requestTag.Tag;
            }

            // Collects every submitted instance whatever its operation, so deleted items are
            // returned too.
            var result = new List<TEntity>();

            // A null list is skipped, so a request with all three lists null saves nothing and
            // returns an empty array.
            if (request.Create is not null)
            {
                foreach (var item in request.Create)
                {
                    result.Add(item);

                    DataContext.Add(item);
                }
            }

            if (request.Update is not null)
            {
                foreach (var item in request.Update)
                {
                    result.Add(item);

                    // Attaching as Modified marks every property changed, so the update writes the
                    // item's full values, not only the differences.
                    DataContext.Attach(item).State = EntityState.Modified;
                }
            }

            if (request.Delete is not null)
            {
                foreach (var item in request.Delete)
                {
                    result.Add(item);

                    // Only an attached instance marked Deleted is needed; no lookup is made before
                    // removal.
                    DataContext.Attach(item).State = EntityState.Deleted;
                }
            }

            // Сохраняем изменения.
            await DataContext.SaveChangesAsync(true, cancellationToken);

            // The instances are returned after the save, so created items carry any
            // store-generated keys EF Core wrote back; a failed save throws instead.
            return result.ToArray();
        }
    }
}
