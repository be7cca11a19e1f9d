/*
 * Returns the first stored entity matching the request's filter, or inserts the request's item
 * when none matches, and reports which happened through IsNew. Before any database work it stamps
 * the context with the sender from the message header and, when both sides support it, the
 * request's tag. A failed insert, such as a concurrent insert of the same key, sends control back
 * to the lookup, so a row written by the competing call can be returned instead.
 */
using System.Linq.Dynamic.Core;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.DynamicLinq;
using Platform.MessageBus.CodeGen;

namespace Platform.MessageBus.Rest.Slave
{
    /// <summary>
    /// Получить существующий или создать новый объект в хранилище с контекстом.
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    /// <typeparam name="TEntity"></typeparam>
    [Scoped]
    public class MessageBusRestDbContextSet_GetOrCreate<TContext, TEntity> : MessageBusSubjectHandler
        where TContext : DbContext
        where TEntity : class
    {
        readonly TContext DataContext;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public MessageBusRestDbContextSet_GetOrCreate(TContext context)
        {
            DataContext = context;
        }

        /// <summary>
        /// Обработка.
        /// </summary>
        /// <param name="request">Запрос.</param>
        /// <param name="cancellationToken">Признак отмены операции.</param>
        /// <returns>Ответ.</returns>
        public async Task<MessageBusDataCreateResult<TEntity>> ExecuteAsync(MessageBusEntityGetOrCreate<TEntity> request, CancellationToken cancellationToken)
        {
            // Origin and Tag are assigned before any query or save, so they are already in place
            // for all of this request's work.
            if (DataContext is IObjectWithOrigin dataContextReference)
            {
                dataContextReference.Origin = Message.MessageHeader.From;
            }

            if (DataContext is IObjectWithTag dataContextTag && request is IObjectWithTag requestTag)
            {
                dataContextTag.Tag = requestTag.Tag;
            }

            // Counts failed saves: the loop ends only with a returned result or, on the tenth
            // failure, a rethrow.
            int attempt = 0;

            while (true)
            {
                try
                {
                    // The lookup reruns on each pass, so after a failed insert it can find the row
                    // another caller stored.
                    var entity = await DataContext.Set<TEntity>().AsQueryable()
                                                  .Where(request.Where)
                                                  .FirstOrDefaultAsync();
                    // Нашли существующий объект в БД.
                    if (entity is not null)
                    {
                        return new()
                        {
                            Entity = entity,
                            IsNew = false,
                        };
                    }
                    else
                    {
                        // Такого объекта еще нет в БД.
                        DataContext.Add(request.Item);

                        await DataContext.SaveChangesAsync(true, cancellationToken);

                        return new()
                        {
                            Entity = request.Item,
                            IsNew = true,
                        };
                    }
                }
                // Возникает, когда пытаются создать два объекта с одинаковым ключом в режиме конкурентности (паралельность).
                catch (DbUpdateException)
                {
                    // The failed Add left the item tracked as Added; detaching it stops the next
                    // pass, or a later save on this context, from trying the same insert again.
                    DataContext.Entry(request.Item).State = EntityState.Detached;
                    attempt++;

                    // The tenth failed save rethrows that DbUpdateException unchanged, so at most
                    // ten inserts are tried.
                    if (attempt == 10)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
