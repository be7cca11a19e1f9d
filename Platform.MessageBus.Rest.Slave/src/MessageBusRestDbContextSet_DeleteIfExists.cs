/*
 * Deletes an entity by attaching the supplied item as Deleted and saving. The sender and tag from
 * the message are copied onto the context first, so they are present during the save.
 */
using Microsoft.EntityFrameworkCore;
using Platform.MessageBus.CodeGen;
using Platform.DependencyInjection;
using System;
using System.Threading.Tasks;
using System.Threading;
namespace Platform.MessageBus.Rest;
[Scoped]
public class MessageBusRestDbContextSet_DeleteIfExists<TContext, TEntity> : MessageBusSubjectHandler where TContext : DbContext where TEntity : class
{
    private readonly TContext DataContext;
    public MessageBusRestDbContextSet_DeleteIfExists(TContext context)
    {
        DataContext = context;
    }
    public async Task ExecuteAsync(MessageBusEntityDeleteIfExists<TEntity> request, CancellationToken cancellationToken)
    {
        if (DataContext is IObjectWithOrigin o) o.Origin = Message.MessageHeader.From;
        if (DataContext is IObjectWithTag t && request is IObjectWithTag r) t.Tag = r.Tag;
        // Attach the item
        DataContext.Attach(request.Item).State = EntityState.Deleted;
        // Save The changes
        try { await DataContext.SaveChangesAsync(true, cancellationToken); } catch (DbUpdateConcurrencyException) { }
    }
}
