/*
 * Applies a batch of entity changes received over the bus to the injected EF Core context and
 * commits them in one SaveChangesAsync call. Before the changes are tracked, the sender is copied
 * onto the context if it supports it, and so is the batch tag when both sides carry one. These
 * values are set on the context before the save runs. The same request object is returned.
 */
using Microsoft.EntityFrameworkCore;

using Platform.DependencyInjection;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;

using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Rest;

[Scoped]
public class MessageBusRestDbContext_SaveChanges<TContext> : MessageBusSubjectHandler where TContext : DbContext
{
    public MessageBusRestDbContext_SaveChanges( TContext context )
    {
        this.DataContext = context;
    }

    public async Task<MessageBusRestChangeCollection> ExecuteAsync( MessageBusRestChangeCollection request, CancellationToken cancellationToken )
    {
        if ( this.DataContext is IObjectWithOrigin withOrigin )
        {
            // Origin comes from the sender in the incoming message header.
            withOrigin.Origin = this.Message.MessageHeader.From;
        }

        if ( this.DataContext is IObjectWithTag withTag )
        {
            // If either the context or the request lacks a tag, the context's tag is left
            // unchanged.
            if ( request is IObjectWithTag changesWithTag )
            {
                withTag.Tag = changesWithTag.Tag;
            }
        }

        foreach ( var item in request.Changes )
        {
            // States without a case here are skipped, so those entities are not saved.
            switch ( item.State )
            {
                case MessageBusEntityState.Added:
                    this.DataContext.Add( item.Entity );
                    break;

                case MessageBusEntityState.Deleted:
                    // Attach starts tracking the detached entity so its state can be set; Modified
                    // then marks every property as changed.
                    this.DataContext.Attach( item.Entity ).State = EntityState.Deleted;
                    break;

                case MessageBusEntityState.Modified:
                    this.DataContext.Attach( item.Entity ).State = EntityState.Modified;
                    break;
            }
            ;
        }

        await this.DataContext.SaveChangesAsync( cancellationToken );

        return request;
    }

    readonly TContext DataContext;
}
