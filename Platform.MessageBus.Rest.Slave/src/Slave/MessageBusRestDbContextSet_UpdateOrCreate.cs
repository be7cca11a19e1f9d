using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.MessageBus.CodeGen;

namespace Platform.MessageBus.Rest.Slave
{
    /// <summary>
    /// Обновить или создать объект в хранилище с контекстом.
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    /// <typeparam name="TEntity"></typeparam>
    [Scoped]
    public class MessageBusRestDbContextSet_UpdateOrCreate<TContext, TEntity> : MessageBusSubjectHandler
        where TContext : DbContext
        where TEntity : class
    {
        /// <summary>
        /// Scoped with the request, so the entity attached below stays tracked across retries.
        /// </summary>
        readonly TContext DataContext;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public MessageBusRestDbContextSet_UpdateOrCreate(TContext context)
        {
            DataContext = context;
        }

        /// <summary>
        /// Обработка.
        /// </summary>
        /// <param name="request">Запрос.</param>
        /// <param name="cancellationToken">Признак отмены операции.</param>
        /// <returns>Ответ.</returns>
        public async Task<MessageBusDataCreateResult<TEntity>> ExecuteAsync(MessageBusEntityUpdateOrCreate<TEntity> request, CancellationToken cancellationToken)
        {
            // Stamped before the first save so every retry uses the same sender and tag.
            if (DataContext is IObjectWithOrigin dataContextReference)
            {
                dataContextReference.Origin = Message.MessageHeader.From;
            }

            if (DataContext is IObjectWithTag dataContextTag && request is IObjectWithTag requestTag)
            {
                dataContextTag.Tag = requestTag.Tag;
            }

            int attempt = 0;
            // Assumes the row exists and marks all columns modified; IsNew starts false and is
            // changed only by the retry logic.
            DataContext.Attach(request.Item).State = EntityState.Modified;
            var entityResult = new MessageBusDataCreateResult<TEntity>()
            {
                Entity = request.Item,
                IsNew = false,
            };

            while (true)
            {
                try
                {
                    // An update that hits no row raises DbUpdateConcurrencyException, which is how
                    // a missing record is detected.
                    await DataContext.SaveChangesAsync(true, cancellationToken);
                    return entityResult;
                }
                // При параллельной обработке без транзакций
                // может возникнуть ошибка, когда один из методов еще
                // не успел получить данные в БД, а другой попытается
                // сохранить. Попробуем получить еще раз.
                catch (DbUpdateConcurrencyException exception)
                {
                    attempt++;

                    // The tenth concurrency failure is rethrown, giving at most ten save attempts.
                    if (attempt == 10)
                    {
                        throw;
                    }

                    // Получить данные в БД и сохранить изменения.
                    foreach (var entry in exception.Entries)
                    {
                        // Null means the row is absent in the database, so the entry is switched
                        // to an insert.
                        var databaseValues = entry.GetDatabaseValues();
                        if (databaseValues is not null)
                        {
                            entry.State = EntityState.Modified;

                            // Replacing the original values with the current database values lets
                            // the next save overwrite the row that another request changed.
                            entry.OriginalValues.SetValues(databaseValues);

                            entityResult.IsNew = false;
                        }
                        else
                        {
                            entry.State = EntityState.Added;

                            // IsNew reflects the last retry pass; a later pass that finds the row
                            // again sets it back to false.
                            entityResult.IsNew = true;
                        }
                    }
                }
            }
        }
    }
}
