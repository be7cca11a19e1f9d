/*
 * Answers a bus query by loading entities from the injected EF Core context. Each Where entry
 * names an entity type in its key, with an optional text filter in its value. Matching rows from
 * all entries are flattened, in enumeration order, into one change collection.
 */
using Microsoft.EntityFrameworkCore;

using Platform.DependencyInjection;
using Platform.EntityFramework;
using Platform.Linq;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Rest;

[Scoped]
public class MessageBusRestDbContext_Get<TContext> : MessageBusSubjectHandler where TContext : DbContext
{
    public MessageBusRestDbContext_Get( TContext context )
    {
        this.DataContext = context;
    }

    /// <summary>
    /// Changes is always an array here; an empty Where map yields an empty one.
    /// </summary>
    public async Task<MessageBusRestChangeCollection> ExecuteAsync( MessageBusRestQuerySelection request, CancellationToken cancellationToken )
    {
        MessageBusRestChangeCollection entities = new()
        {
            Changes = await GetEntitiesAsync( request, cancellationToken )
        };

        return entities;
    }

    async Task<MessageBusRestChangeItem[]> GetEntitiesAsync( MessageBusRestQuerySelection request, CancellationToken cancellationToken )
    {
        List<MessageBusRestChangeItem> items = new();

        foreach ( KeyValuePair<string, string> item in request.Where )
        {
            var query = this.DataContext.Query( this.DataContext.Model.FindEntityType( item.Key ) );

            // A null or empty filter leaves the query unfiltered, so every row of that entity type
            // is returned.
            if ( !string.IsNullOrEmpty( item.Value ) )
            {
                query = query.Where( item.Value );
            }

            foreach ( object entity in await query.ToEnumerableAsync( cancellationToken ) )
            {
                items.Add
                (
                    new MessageBusRestChangeItem
                    {
                        Entity = entity
                    }
                );
            }
        }

        return items.ToArray();
    }

    readonly TContext DataContext;
}
