/*
 * Deletes one entity without loading it first: the entity is attached, marked Deleted and saved. A
 * row that no longer exists is treated as success, not as an error.
 */
using System.Threading.Tasks;
using System.Threading;
using Platform.Signals;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;

namespace Platform.MessageBus.Rest.Slave
{
    [Scoped]
    public class MessageBusRestDbContextSet_DeleteIfExists<TContext, TEntity>
        : MessageBusSubjectHandler
        where TContext : DbContext
        where TEntity : class
    {
        private readonly TContext DataContext;

        public MessageBusRestDbContextSet_DeleteIfExists(TContext context)
        {
            DataContext = context;
        }

        public async Task ExecuteAsync(MessageBusEntityDeleteIfExists<TEntity> request, CancellationToken cancellationToken)
        {
            // The sender and the request tag are copied onto the context before saving, so the
            // save runs with them already set.
            if (DataContext is IObjectWithOrigin dataContextReference) dataContextReference.Origin = Message.MessageHeader.From;
            if (DataContext is IObjectWithTag dataContextTag && request is IObjectWithTag requestTag) dataContextTag.Tag = requestTag.Tag;
            try
            {
                // Attach starts tracking the given object, and the delete targets the row matching
                // its key values.
                DataContext.Attach(request.Item).State = EntityState.Deleted;
                // The true argument makes EF accept all tracked changes once the save succeeds.
                await DataContext.SaveChangesAsync(true, cancellationToken);
            }
            catch (DbUpdateConcurrencyException)
            {
            }
        }
    }
}
